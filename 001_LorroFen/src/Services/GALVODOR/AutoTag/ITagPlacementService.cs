/*
 * Places tags in a view from an AutoTag configuration and returns a report. Tag type profiles come
 * from ReadTagProfiles, and both profiles and an element id scope are optional arguments of
 * PlaceTags.
 */
#region Namespaces
using System.Collections.Generic;
using Autodesk.Revit.DB;
using LorroFen.Models.GALVODOR.AutoTag;
#endregion

namespace LorroFen.Services.GALVODOR.AutoTag
{
    public interface ITagPlacementService
    {
        /// <summary>
        /// Both profiles and scope default to null.
        /// </summary>
        AutoTagReport PlaceTags(Document doc, View view, AutoTagConfig config,
                                IReadOnlyDictionary<ElementId, TagTypeProfile> profiles = null,
                                ICollection<ElementId> scope = null);

        /// <summary>
        /// El perfil de cada tipo de etiqueta candidato.
        /// </summary>
        IReadOnlyDictionary<ElementId, TagTypeProfile> ReadTagProfiles(Document doc,
                                                                       AutoTagConfig config);
    }
}
