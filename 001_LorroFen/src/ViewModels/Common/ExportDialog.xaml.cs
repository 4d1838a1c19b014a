using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using LorroFen.Models.Common.ExportSheets;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.Common
{
    /// <summary>
    /// One parameter of the selection, deciding where the value is taken from: the sheet, the
    /// project, or the title block.
    /// </summary>
    public sealed class ExportParamEntry
    {
        private string entryName = string.Empty;
        private string entryValue = string.Empty;
        private bool header;

        public ExportParamSource Source
        {
            get => entrySource;
            set => entrySource = value;
        }
        private ExportParamSource entrySource;

        public string Name
        {
            get => entryName;
            set => entryName = value;
        }

        public string Value
        {
            get => entryValue;
            set => entryValue = value;
        }

        public bool IsHeader
        {
            get => header;
            set => header = value;
        }

        /// <summary>
        /// A header row never counts as empty, even with no value.
        /// </summary>
        public bool IsEmpty => !IsHeader && Value.Length == 0;

        public string ValueText => IsEmpty ? "пусто" : Value;

        public string Token => ExportParamTokens.Token(Source, Name);

        public ExportParamEntry()
        {
        }
    }

    /// <summary>
    /// One recently used token: what can be typed back into a name template, where the value comes
    /// from, and the term to show for that place.
    /// </summary>
    public sealed class ExportRecentParam
    {
        public ExportRecentParam(string token)
        {
            // Source and Name come from the token text, so the token must be in the form Token
            // writes.
            Token = token;
            (Source, Name) = ExportParamTokens.Parse(token);
        }

        public string Token { get; }

        public ExportParamSource Source { get; }

        public string Name { get; }

        public string SourceShort => ExportParamTokens.Short(Source);

        public string Hint => "Вставить " + Token;
    }

    /// <summary>
    /// How a parameter is written in a token, and what it is called.
    /// </summary>
    public static class ExportParamTokens
    {
        public static string Token(ExportParamSource source, string name)
        {
            // Every source other than Project and TitleBlock gets braces.
            return source switch
            {
                ExportParamSource.Project => "<" + name + ">",
                ExportParamSource.TitleBlock => "[" + name + "]",
                _ => "{" + name + "}",
            };
        }

        public static (ExportParamSource Source, string Name) Parse(string token)
        {
            // A token of fewer than two characters has no brackets to strip and is kept whole as a
            // sheet name.
            if (token.Length < 2)
                return (ExportParamSource.Sheet, token);

            // The first and last characters are dropped whatever they are, so "<Шифр>" gives
            // "Шифр".
            string name = token.Substring(1, token.Length - 2);
            // Any opening character other than '<' or '[' is read as a sheet parameter, which
            // matches the braces that Token writes for Sheet.
            return token[0] switch
            {
                '<' => (ExportParamSource.Project, name),
                '[' => (ExportParamSource.TitleBlock, name),
                _ => (ExportParamSource.Sheet, name),
            };
        }

        /// <summary>The source opened by a bracket, when one is.</summary>
        public static ExportParamSource? SourceOfBracket(char c)
        {
            return c switch
            {
                '<' => ExportParamSource.Project,
                '[' => ExportParamSource.TitleBlock,
                '{' => ExportParamSource.Sheet,
                _ => null,
            };
        }

        public static string Short(ExportParamSource source) => source switch
        {
            ExportParamSource.Project => "проект",
            ExportParamSource.TitleBlock => "надпись",
            _ => "лист",
        };

        /// <summary>The term shown for a place, since the bracket itself carries no words.</summary>
        public static string Title(ExportParamSource source) => source switch
        {
            ExportParamSource.Project => "Проект — <…>",
            ExportParamSource.TitleBlock => "Основная надпись — […]",
            _ => "Лист — {…}",
        };
    }

    /// <summary>
    /// One line of the export report.
    /// </summary>
    public sealed class ExportReportRow
    {
        public ExportReportRow(string file, string state, string note, string kind)
        {
            File = file;
            State = state;
            Note = note;
            Kind = kind;
        }

        /// <summary>File name of the exported sheet.</summary>
        public string File { get; }

        /// <summary>Short verdict: ready, skipped or error.</summary>
        public string State { get; }

        /// <summary>Why an error or a skip happened; empty for a success.</summary>
        public string Note { get; }

        /// <summary>
        /// Row kind: "ok", "skip" or "error".
        /// </summary>
        public string Kind { get; }
    }

    public class ExportResultViewModel : ObservableObject
    {
        public ObservableCollection<ExportReportRow> Rows { get; } = new ObservableCollection<ExportReportRow>();

        public ExportResultViewModel(ExportResult result, string folder)
        {
            Folder = folder;

            // Rows go in a fixed order: created files, then skipped ones, then errors.
            foreach (string file in result.CreatedFiles)
                Rows.Add(new ExportReportRow(Relative(file), "готово", string.Empty, "ok"));

            foreach (string name in result.Skipped)
                Rows.Add(new ExportReportRow(name, "пропущен", "файл уже есть в папке", "skip"));

            foreach (ExportIssue issue in result.Issues)
                Rows.Add(new ExportReportRow(issue.SheetLabel, "ошибка", issue.Message, "error"));

            int failed = result.Issues.Count;
            // The total counts successes and errors only; skipped files are not included. For
            // example, 8 ready and 2 errors gives "8 из 10".
            Title = failed > 0
                ? $"Готово с замечаниями: {result.SuccessCount} из {result.SuccessCount + failed}"
                : $"Готово: {result.SuccessCount} " + Files(result.SuccessCount);

            HasErrors = failed > 0;
            // This text is filled even when nothing failed; HasErrors shows whether it applies.
            ErrorText = $"Не экспортировано: {failed}. Причина — в таблице; остальные файлы сохранены.";
            SkippedText = result.Skipped.Count > 0
                ? $"Пропущено, потому что файлы уже есть: {result.Skipped.Count}."
                : string.Empty;
        }

        /// <summary>Folder the files were written to.</summary>
        public string Folder { get; }

        public string Title { get; }

        public bool HasErrors { get; }

        public string ErrorText { get; }

        public string SkippedText { get; }

        public bool HasSkipped => SkippedText.Length > 0;

        /// <summary>The whole report as plain text.</summary>
        public string AsText =>
            string.Join("\n", Rows.Select(r =>
                r.Note.Length > 0 ? r.File + "\t" + r.State + "\t" + r.Note : r.File + "\t" + r.State));

        /// <summary>
        /// Paths under Folder are shown relative to it, others by file name only. With Folder
        /// "C:\out", "C:\out\a\b.pdf" gives "a\b.pdf" and "D:\x.pdf" gives "x.pdf". The prefix test
        /// ignores case.
        /// </summary>
        private string Relative(string path)
        {
            if (!path.StartsWith(Folder, StringComparison.OrdinalIgnoreCase))
                return Path.GetFileName(path);

            return path.Substring(Folder.Length).TrimStart('\\', '/');
        }

        /// <summary>
        /// Picks the Russian plural for a count. 1 and 21 give "файл"; 2–4 and 22 give "файла";
        /// 11–14, 5 and 25 give "файлов". The mod100 checks catch the teens.
        /// </summary>
        private static string Files(int n)
        {
            int mod10 = n % 10;
            int mod100 = n % 100;
            if (mod10 == 1 && mod100 != 11) return "файл";
            if (mod10 >= 2 && mod10 <= 4 && !(mod100 >= 12 && mod100 <= 14)) return "файла";
            return "файлов";
        }
    }
}
