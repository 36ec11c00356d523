/*
 * Public mutable record of a model id with a position and three rotation values.
 */
namespace BranoZa
{
    public sealed class SourcePlacement
    {
        public int ModelId;
        public double X;
        public double Y;
        public double Z;
        public double RotX;
        public double RotY;
        public double RotZ;
    }
}
