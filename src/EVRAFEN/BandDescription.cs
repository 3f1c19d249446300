namespace EVRAFEN
{
    /// <summary>
    /// One band as the detector describes it: the index it echoes and the band's name.
    /// </summary>
    public class BandDescription
    {
        public byte Index;
        public string Name;
    }
}
