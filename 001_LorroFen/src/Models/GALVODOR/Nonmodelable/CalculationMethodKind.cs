/*
 * Kinds of calculation method; None, value zero, means no method.
 */
namespace LorroFen.Models.GALVODOR.Nonmodelable;

public enum CalculationMethodKind
{
    None = 0,
    PaintForPipes,
    FixturesForPipes,
    FixturesForDucts,
    EqualInsulation,
    DuctInsulationByDescription,
}
