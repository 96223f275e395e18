// Stand-in for the ProjectMercury particle engine: emitters hold the settings the game gives them.
using ProjectMercury.Modifiers;

namespace ProjectMercury.Emitters
{
    public enum EmitterBlendMode { Alpha, Additive }

    /// <summary>
    /// Only stores settings here, whereas a ProjectMercury emitter also releases and updates its
    /// particles.
    /// </summary>
    public class Emitter
    {
        public string Name { get; set; }
        public EmitterBlendMode BlendMode { get; set; }
        public int Budget { get; set; }
        public float Term { get; set; }
        public int ReleaseQuantity { get; set; }
        public VariableFloat ReleaseScale { get; set; }
        public VariableFloat ReleaseSpeed { get; set; }
        public VariableFloat ReleaseOpacity { get; set; }
        public VariableFloat ReleaseRotation { get; set; }
        public VariableFloat3 ReleaseColour { get; set; }
        public string ParticleTextureAssetName { get; set; }
        public ModifierCollection Modifiers { get; set; }
        public float MinimumTriggerPeriod { get; set; }
    }

    public class CircleEmitter : Emitter
    {
        public float Radius { get; set; }
        public bool Ring { get; set; }
        public bool Radiate { get; set; }
    }
}
