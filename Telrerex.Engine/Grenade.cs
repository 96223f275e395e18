/*
 * Models a thrown grenade as a GameObject. It holds travel velocity, explode and movement timers,
 * and flags. CheckCollision bounces it off walls by reversing one velocity component.
 */
using System;
using Microsoft.Xna.Framework;
using Krypton.Lights;
using Krypton.Common;

namespace Telrerex.Engine
{
    public class Grenade : GameObject
    {
        public byte player;
        public byte type;
        public Vector2 exit;
        public Vector2 velocity;

        public Light2D light;

        public Boolean local;
        public Boolean check;
        public Boolean remove;

        public Single timeLimitExplode;
        public Single timeLimitMovement;

        public Single timeElapsedExplode;
        public Single timeElapsedMovement;
        public Single timeElapsedFlash;

        public Grenade(Byte player, Vector2 position, Single rotation, Single speed, Single limitExplode, Single limitMovement, Int32 size)
        {
            this.size = size;
            // Origin is set to the sprite center, so position marks the grenade's middle.
            origin = new Vector2(radius, radius);
            sprite = new Rectangle(0, 0, this.size, this.size);

            this.position = position;
            this.rotation = rotation;
            // The direction comes from the angle, scaled by speed. For example, rotation 0 with
            // speed 100 gives velocity (100, 0).
            this.velocity = new Vector2((float)Math.Cos(rotation), (float)Math.Sin(rotation)) * speed;
            this.player = player;

            timeLimitExplode = limitExplode;
            timeLimitMovement = limitMovement;
            // Both elapsed timers start equal to their limits, not at zero.
            timeElapsedExplode = limitExplode;
            timeElapsedMovement = limitMovement;
        }

        public Boolean CheckCollision(System.Collections.Generic.HashSet<Rectangle> walls, Vector2 shortenedVelocity)
        {
            if (walls.Count > 0)
            {
                // Checks a box of this radius, placed at position minus shortenedVelocity, against
                // the walls with a margin of 0. An empty wall set skips the check and returns
                // false.
                var vectors = Collision.GetCorrections(new BoundingRect(position -shortenedVelocity, radius), walls, 0);

                if (vectors.Count > 0)
                {
                    CorrectionVector x = Collision.GetSmallestCorrectionX(vectors);
                    CorrectionVector y = Collision.GetSmallestCorrectionY(vectors);

                    // Reverses only one axis. If the smallest X correction is larger than the
                    // smallest Y correction, the Y velocity flips. For example, x.X 5 and y.Y 3
                    // flips Y. Position itself is not moved.
                    if (x.X > y.Y)
                        velocity.Y *= -1;
                    else
                        velocity.X *= -1;

                    return true;
                }
            }

            return false;
        }
    }
}
