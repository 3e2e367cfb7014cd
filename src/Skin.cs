namespace VDAValidationTool
{
    /// <summary>
    /// The program's two looks. App.Skin picks one, and SkinResourceDictionary loads its
    /// dictionary. ElroLio is the default.
    /// </summary>
    public enum Skin
    {
        ElroLio,
        RallaTro
    }
}
