/*
 * One rule condition: a source parameter, a comparison operator and the string value it compares
 * against. Clone copies all three into a new instance.
 */
namespace LorroFen.Core.Nonmodelable
{
    /// <summary>Одно условие правила.</summary>
    public sealed class NmCondition
    {
        /// <summary>Параметр-источник.</summary>
        public string Parameter { get; set; } = "Имя типа";
        public NmOp Op { get; set; }
        /// <summary>Строковое значение.</summary>
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// Leaves the property defaults in place: the preset parameter and an empty value.
        /// </summary>
        public NmCondition() { }
        public NmCondition(string parameter, NmOp op, string value)
        {
            Parameter = parameter;
            Op        = op;
            Value     = value;
        }

        public NmCondition Clone() => new NmCondition(Parameter, Op, Value);
    }
}
