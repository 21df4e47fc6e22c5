namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The owner of the SDK lists, handed in by whoever builds them.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
