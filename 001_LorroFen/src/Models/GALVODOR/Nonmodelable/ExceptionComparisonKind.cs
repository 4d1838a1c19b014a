/*
 * Comparison operators for text and ordered values; Equals is zero.
 */
namespace LorroFen.Models.GALVODOR.Nonmodelable;

public enum ExceptionComparisonKind
{
    Equals = 0,
    NotEquals,
    Contains,
    NotContains,
    BeginsWith,
    EndsWith,
    Greater,
    GreaterOrEqual,
    Less,
    LessOrEqual,
}
