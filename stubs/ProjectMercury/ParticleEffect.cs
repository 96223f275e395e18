// Stand-in for the ProjectMercury particle engine: effects hold their settings; triggering and updating make no particles.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using ProjectMercury.Emitters;

namespace ProjectMercury
{
    public class ParticleEffect : List<Emitter>
    {
        public void Initialise() { }
        public void LoadContent(ContentManager content) { }
        public void Trigger(Vector2 position) { }
        public void Update(float deltaSeconds) { }
    }

    public struct VariableFloat
    {
        public float Value { get; set; }
        public float Variation { get; set; }
    }

    public struct VariableFloat3
    {
        public Vector3 Value { get; set; }
        public Vector3 Variation { get; set; }
    }
}
