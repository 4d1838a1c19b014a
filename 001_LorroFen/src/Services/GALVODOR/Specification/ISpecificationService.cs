/*
 * Contract for the specification service. It offers four processing steps, for pipes, pipe
 * insulation, ducts and duct insulation, each taking the document and a config. It also loads,
 * saves and supplies defaults for that config, and loading reports through an out flag whether it
 * is project-specific.
 */
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR.Specification;

namespace LorroFen.Services.GALVODOR.Specification;

public interface ISpecificationService
{
    void ProcessPipes(Document doc, SpecificationConfig config);
    void ProcessPipeInsulation(Document doc, SpecificationConfig config);
    void ProcessDucts(Document doc, SpecificationConfig config);
    void ProcessDuctInsulation(Document doc, SpecificationConfig config);

    // Конфигурация спецификации
    SpecificationConfig LoadConfig(Document doc, out bool isProjectSpecific);
    void SaveConfig(Document doc, SpecificationConfig config, bool isProjectSpecific);
    SpecificationConfig GetDefaultConfig();
}
