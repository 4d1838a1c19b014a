using System;
using System.Collections.Generic;

namespace LorroFen.Core.Standards
{
    /// <summary>
    /// Предложение имени элемента по стандарту.
    ///
    /// WithNumber строит имя с заданным порядковым номером — нужен, когда NeedsNumber.
    /// </summary>
    public sealed class NameProposal
    {
        public bool IsCompliant { get; set; }
        public string Target { get; set; }
        public List<string> Missing { get; } = new List<string>();
        public bool NeedsNumber { get; set; }
        /// <summary>
        /// Null unless the producer sets it; callers check NeedsNumber before calling it.
        /// </summary>
        public Func<int, string> WithNumber { get; set; }

        /// <summary>
        /// Порядковый номер, уже записанный в имени. Null — номера в имени нет.
        /// </summary>
        public int? CurrentNumber { get; set; }
    }
}
