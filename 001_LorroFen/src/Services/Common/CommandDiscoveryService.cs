using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using LorroFen.Services.Common.Logging;
using AW = Autodesk.Windows;

namespace LorroFen.Services.Common
{
    /// <summary>
    /// Reads the commands off the host's ribbon (the ribbon library's ComponentManager): every button of
    /// every tab and panel, Revit's own and the add-ins', with the id the host posts and the usage
    /// tracker records.
    /// </summary>
    public class CommandDiscoveryService : ICommandDiscoveryService
    {
        public List<RevitCommandGroup> GetAvailableCommands(UIApplication app)
        {
            var groups = new List<RevitCommandGroup>();
            try
            {
                foreach (var (tab, panel, items) in Panels())
                {
                    var group = new RevitCommandGroup
                    {
                        TabName = tab,
                        PanelName = panel,
                        Commands = items.Select(ToCommand).ToList()
                    };
                    // Panels with no command (labels, combo boxes only) are left out.
                    if (group.Commands.Count > 0) groups.Add(group);
                }
            }
            catch (Exception ex)
            {
                Log.For<CommandDiscoveryService>().LogWarning(ex, "Лента Revit: команды не прочитаны");
            }
            return groups;
        }

        /// <summary>
        /// Looks the ribbon up afresh, so a button added after start is found and a removed one is not.
        /// </summary>
        public RevitCommandItem FindCommand(string commandId)
        {
            if (string.IsNullOrEmpty(commandId)) return null;
            try
            {
                var item = Panels().SelectMany(p => p.Items).FirstOrDefault(i => i.Id == commandId);
                return item == null ? null : ToCommand(item);
            }
            catch (Exception ex)
            {
                Log.For<CommandDiscoveryService>().LogWarning(ex, "Лента Revit: команда {Id} не найдена", commandId);
                return null;
            }
        }

        private static IEnumerable<(string Tab, string Panel, List<AW.RibbonItem> Items)> Panels()
        {
            var ribbon = AW.ComponentManager.Ribbon;
            if (ribbon == null) yield break;
            foreach (var tab in ribbon.Tabs.ToList())
            {
                foreach (var panel in tab.Panels.ToList())
                {
                    if (panel.Source == null) continue;
                    var items = new List<AW.RibbonItem>();
                    Collect(panel.Source.Items, items);
                    yield return (tab.Title ?? string.Empty, panel.Source.Title ?? string.Empty, items);
                }
            }
        }

        /// <summary>
        /// Buttons only; split and list buttons give their own buttons, row panels their items.
        /// </summary>
        private static void Collect(IEnumerable<AW.RibbonItem> source, List<AW.RibbonItem> target)
        {
            foreach (var item in source)
            {
                switch (item)
                {
                    case AW.RibbonListButton list:
                        Collect(list.Items, target);
                        break;
                    case AW.RibbonRowPanel row:
                        Collect(row.Items, target);
                        break;
                    case AW.RibbonCommandItem command when !string.IsNullOrEmpty(command.Id):
                        target.Add(command);
                        break;
                }
            }
        }

        private static RevitCommandItem ToCommand(AW.RibbonItem item)
        {
            return new RevitCommandItem
            {
                CommandId = item.Id,
                Name = item.Name ?? string.Empty,
                // Ribbon labels break lines ("Круговое\nменю"); lists and the menu show one line.
                Text = OneLine(item.Text),
                ToolTip = OneLine(item.ToolTip switch
                {
                    string s => s,
                    AW.RibbonToolTip t => t.Content as string ?? t.Title,
                    _ => null
                }),
                IconBase64 = IconOf(item)
            };
        }

        private static string OneLine(string text) =>
            string.Join(" ", (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();

        /// <summary>
        /// An image that cannot be read or encoded gives no icon; the command is listed all the same.
        /// </summary>
        private static string IconOf(AW.RibbonItem item)
        {
            try
            {
                return EncodeIcon(item);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// PNG of the small image (else the large one), Base64; an image that is not a bitmap gives none.
        /// </summary>
        private static string EncodeIcon(AW.RibbonItem item)
        {
            if (item is not AW.RibbonButton button || (button.Image ?? button.LargeImage) is not BitmapSource bitmap)
                return string.Empty;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return Convert.ToBase64String(stream.ToArray());
        }
    }
}
