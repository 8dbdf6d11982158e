namespace Guilds
{
    /// <summary>Unity's built-in layers that the guild window puts its objects on.</summary>
    internal enum Layer
    {
        UI = 5
    }
}
