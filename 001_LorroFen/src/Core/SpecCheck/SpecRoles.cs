namespace LorroFen.Core.SpecCheck
{
    public static class SpecRoles
    {
        /// <summary>True for roles whose values normally live in the type.</summary>
        public static bool IsTypeParameter(SpecRole role)
        {
            return role == SpecRole.Name || role == SpecRole.Unit
                || role == SpecRole.Manufacturer || role == SpecRole.Mark;
        }
    }
}
