/*
 * Holds the inputs for one import as plain mutable fields: game, model, texture and collision
 * paths, a model name and id, an interior, position, three rotation values, a draw distance and a
 * static-placement flag.
 */
namespace BranoZa
{
    internal sealed class ImportSettings
    {
        public string GamePath;
        public string DffPath;
        public string TxdPath;
        public string ColPath;
        public string ModelName;
        public int ModelId;
        public int Interior;
        public double X;
        public double Y;
        public double Z;
        public double RotX;
        public double RotY;
        public double RotZ;
        public double DrawDistance;
        public bool AddStaticPlacement;
    }
}
