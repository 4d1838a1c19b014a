/*
 * Holds an order number and a text value; the toolkit generates public OrderNumber and Value
 * properties that raise change notifications.
 */
#region Namespaces
using System.ComponentModel.DataAnnotations;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.TextFormatting;
using CommunityToolkit.Mvvm.ComponentModel;
#endregion Namespaces

namespace LorroFen.Models.GALVODOR.Grouping
{
    public partial class SortItem : ObservableObject
    {
        [ObservableProperty]
        private int _orderNumber;

        [ObservableProperty]
        private string _value;

        public SortItem()
        {
            // Starts Value empty rather than null; OrderNumber stays at its default of 0.
            Value = string.Empty;
        }
    }
}
