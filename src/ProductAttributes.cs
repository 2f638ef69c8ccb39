/// <summary>
/// This class exposes structures that are common and constant with our products.
/// </summary>
internal class ProductAttributes
{
    /// <summary>
    /// Const strings are copied into calling assemblies when they compile, so a change here needs
    /// those callers rebuilt too.
    /// </summary>
    public const string sRegistrySettingLocation = @"Software\Belnelia\Aspen Utilities\";
    public const string sProductVersion = "38.0";
    public const string ExternalVersion = "V12";
    /// <summary>
    /// These flags are static fields, not constants, so code running in the process can change
    /// them.
    /// </summary>
    public static bool bProductIsECM = false;
    public static bool bProductIsAUP = true;
}
