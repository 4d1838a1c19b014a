// Stand-in for the Revit API: tests set host-side state (ownership by other users, read-only
// documents) that no API call of the add-in can produce.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("LorroFen.Tests")]
