using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>Satu ruas jalur diagram, titik demi titik, berurutan.</summary>
    public sealed class RuasJalur
    {
        public string Id = "";
        /// <summary>
        /// Each new segment defaults to the "tegangan" kind.
        /// </summary>
        public string Jenis = "tegangan";
        public string Label = "";
        /// <summary>
        /// Each entry is one point; order is the drawing order.
        /// </summary>
        public List<double[]> Titik = new List<double[]>();
    }
}
