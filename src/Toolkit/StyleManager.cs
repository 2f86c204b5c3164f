namespace JalviNo.eShop.BaseLib.Toolkit
{
    /// <summary>
    /// The style manager that an ISiControl links to.
    /// </summary>
    public class StyleManager
    {
    }
}
