/*
 * Describes one configuration parameter: its key, grouping, display text, unit, kind, default and
 * allowed range. The class only stores these values and checks none of them.
 */
namespace Valrorio.Core.Config
{
    public sealed class ParamDescriptor
    {
        public string Key { get; set; }
        public string Group { get; set; }
        public string Label { get; set; }
        public string Unit { get; set; }
        public ParamKind Kind { get; set; }
        public double Default { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public bool AffectsFeatures { get; set; }
        public string Explanation { get; set; }
    }
}
