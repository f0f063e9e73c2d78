namespace My
{
    /// <summary>
    /// Application common code, doesn't modify it.
    /// </summary>
    public static partial class Shared
    {
    }
}
