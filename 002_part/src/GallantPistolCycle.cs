/// <summary>
/// Counts pistol shots up to six to lock instant reloads; only a non-instant load that adds
/// ammunition resets the count.
/// </summary>
internal sealed class GallantPistolCycle
{
    private int shots;
    public bool InstantLoading;

    public bool RequiresFullReload { get { return shots >= 6; } }

    public void ShotFired()
    {
        if (shots < 6)
            shots++;
    }

    public void Loaded(bool ammunitionAdded)
    {
        if (ammunitionAdded && !InstantLoading)
            shots = 0;
    }
}
