/*
 * Contract for version 2 specifications: load and save a document's config, and run it to get
 * per-element processing results.
 */
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR.Grouping;
using LorroFen.Models.GALVODOR.Specification2;

namespace LorroFen.Services.GALVODOR.Specification2;

public interface ISpecification2Service
{
    Specification2Config LoadConfig(Document doc);
    void SaveConfig(Document doc, Specification2Config config, bool isProjectSpecific);
    List<ElementProcessingResult> Execute(Document doc, Specification2Config config);
}
