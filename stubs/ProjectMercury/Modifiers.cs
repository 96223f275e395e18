// Stand-in for the ProjectMercury particle engine: modifiers hold the settings the game gives them.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectMercury.Modifiers
{
    /// <summary>
    /// Has no per-particle processing here, unlike ProjectMercury, whose modifiers change each
    /// particle as an effect updates.
    /// </summary>
    public abstract class Modifier { }

    public class ModifierCollection : List<Modifier> { }

    public class OpacityFastFadeModifier : Modifier { }

    public class OpacityModifier : Modifier
    {
        public float Initial { get; set; }
        public float Ultimate { get; set; }
    }

    public class OpacityInterpolatorModifier : Modifier
    {
        public float InitialOpacity { get; set; }
        public float MiddleOpacity { get; set; }
        public float MiddlePosition { get; set; }
        public float FinalOpacity { get; set; }
    }

    public class ScaleModifier : Modifier
    {
        public float InitialScale { get; set; }
        public float UltimateScale { get; set; }
    }

    public class DampingModifier : Modifier
    {
        public float DampingCoefficient { get; set; }
    }

    public class RotationRateModifier : Modifier
    {
        public float InitialRate { get; set; }
        public float FinalRate { get; set; }
    }

    public class RotationModifier : Modifier
    {
        public float RotationRate { get; set; }
    }

    public class ColourModifier : Modifier
    {
        public Vector3 InitialColour { get; set; }
        public Vector3 UltimateColour { get; set; }
    }

    public class TrajectoryRotationModifier : Modifier
    {
        public float RotationOffset { get; set; }
    }
}
