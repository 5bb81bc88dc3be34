namespace Valrorio.Lite.App.Analysis
{
    /// <summary>Letak, ukuran, dan label satu kotak diagram.</summary>
    public sealed class LetakKotak
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
        /// <summary>
        /// Boolean flag carried with the box's position and label.
        /// </summary>
        public bool Baru;
        public string Label = "";
    }
}
