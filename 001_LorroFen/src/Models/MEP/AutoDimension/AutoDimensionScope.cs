/*
 * Lists the three scopes an automatic dimensioning run can cover.
 */
using System.Xml.Serialization;

namespace LorroFen.Models.MEP.AutoDimension
{
    /// <summary>Qué elementos se acotan.</summary>
    public enum AutoDimensionScope
    {
        View,
        Rectangle,
        Selection
    }
}
