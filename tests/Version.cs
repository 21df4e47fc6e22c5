/// <summary>
/// Gives the test assembly version 1.2.3 with a license required, as asserted in the license tests.
/// </summary>
public static class Version
{
    public const string driverVersion = "1.2.3";
    public const bool licenseRequired = true;
}
