namespace Telrerex.Engine
{
    /// <summary>
    /// How far a box reaches into a wall along each axis.
    /// </summary>
    public struct CorrectionVector
    {
        /// <summary>
        /// Both are overlap distances. The caller picks the direction of the push.
        /// </summary>
        public float X;
        public float Y;
    }
}
