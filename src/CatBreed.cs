namespace MyRepoMod
{
    /// <summary>
    /// The room payload sends the breed as an int and reads it back through Enum.IsDefined, so
    /// the values stay 0, 1 and 2.
    /// </summary>
    public enum CatBreed
    {
        Orange,
        Black,
        White
    }
}
