namespace IxdaVan.Model
{
    /// <summary>
    /// A watched stretch of a resource, in whole seconds.
    /// </summary>
    public class Segment
    {
        public int Start { get; set; }
        public int End { get; set; }
    }
}
