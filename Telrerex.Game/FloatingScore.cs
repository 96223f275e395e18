/*
 * Animates score text that glides from a start point to an end point over its lifespan, grows in
 * over SizeTime and fades over the last quarter of its life. FloatingScores holds these in an
 * ArrayList: its Update advances each score and removes those no longer alive, and its Draw
 * renders the rest with Program.fontChat. LifeSpan must be set before SizeTime, because setting
 * LifeSpan restarts the remaining life and SizeTime is capped by it.
 */
using System;
using System.Collections;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Game
{
    internal class FloatingScore
    {
        // Variables.
        public string score;
        public Vector2 position;
        public Vector2 positionStart;
        public Vector2 positionEnd;
        public Vector2 scale;
        public bool alive;
        public Color color;
        private float lifeSpan;
        private float lifeLeft;
        private float sizeTime;
        private float sizeTimeLeft;
        private float rotation;

        // -- Core methods. --
        public FloatingScore()
        {
            score = "text";
            alive = true;
            position = Vector2.Zero;
            positionStart = Vector2.Zero;
            positionEnd = Vector2.Zero;
            scale = Vector2.One;
            color = Color.White;
            LifeSpan = 0f;
            SizeTime = 0f;
            RotationDegrees = 0f;
        }

        // -- Accessors. --
        public float LifeSpan
        {
            get { return lifeSpan; }
            // Setting the lifespan restarts the countdown by copying it into LifeLeft.
            set { lifeSpan = value; LifeLeft = value; }
        }
        public float LifeLeft
        {
            get { return lifeLeft; }
            private set
            {
                lifeLeft = value;

                // Only a value below zero ends the score, so LifeLeft landing exactly on 0 keeps
                // it alive for one more Update.
                if (lifeLeft < 0f)
                {
                    lifeLeft = 0f;
                    alive = false;
                }
            }
        }
        public float SizeTime
        {
            get { return sizeTime; }
            set
            {
                sizeTime = value;

                // Capped at lifeSpan, so with LifeSpan 1 a SizeTime of 3 becomes 1; setting it
                // also restarts the growth countdown.
                if (sizeTime > lifeSpan)
                {
                    sizeTime = lifeSpan;
                }

                sizeTimeLeft = sizeTime;
            }
        }
        public float SizeTimeLeft
        {
            get { return sizeTimeLeft; }
            private set { sizeTimeLeft = value < 0 ? 0 : value; }
        }
        public float RotationDegrees
        {
            get { return MathHelper.ToDegrees(rotation); }
            set { rotation = MathHelper.ToRadians(value); }
        }
        public float RotationRadians
        {
            get { return rotation; }
            set { rotation = value; }
        }

        // -- Methods -- 
        public void Update()
        {
            LifeLeft -= Globals.Delta;
            SizeTimeLeft -= Globals.Delta;

            // With a LifeSpan of 0, the first positive Delta drives LifeLeft below zero, so this
            // return comes before the division by LifeSpan below.
            if (!alive) { return; }

            float distX = Math.Abs(positionStart.X - positionEnd.X);
            float distY = Math.Abs(positionStart.Y - positionEnd.Y);
            // Each axis distance is scaled by the elapsed fraction: start (0,0), end (100,-50),
            // LifeSpan 2 with 1 left gives distX 50 and distY 25.
            distX *= (LifeSpan - LifeLeft) / LifeSpan;
            distY *= (LifeSpan - LifeLeft) / LifeSpan;

            // The direction test compares positionEnd with the current position, then clamps
            // between start and end; continuing the example, X becomes 0+50=50 within [0,100], and
            // Y, since -50 is not above 0, becomes 0-25=-25 within [-50,0].
            position.X = (positionEnd.X > position.X) ? MathHelper.Clamp(positionStart.X + distX, positionStart.X, positionEnd.X)
                : MathHelper.Clamp(positionStart.X - distX, positionEnd.X, positionStart.X);
            position.Y = (positionEnd.Y > position.Y) ? MathHelper.Clamp(positionStart.Y + distY, positionStart.Y, positionEnd.Y)
                : MathHelper.Clamp(positionStart.Y - distY, positionEnd.Y, positionStart.Y);

            // Reaching the end point finishes the score early, except when start and end are
            // equal, where it lives out its full LifeLeft.
            if (positionEnd.Equals(position) && !positionEnd.Equals(positionStart))
            {
                alive = false;
            }
        }
        public void Draw(SpriteBatch batch)
        {
            if (!alive) { return; }

            Vector2 textSize = Program.fontChat.MeasureString(score);
            Vector2 halfSize = new Vector2(textSize.X * scale.X, textSize.Y * scale.Y) / 2f;
            Vector2 tempScale = scale;
            Color tempColor = color;

            // Calculate size increment.
            if (SizeTimeLeft > 0f)
            {
                // Grows from 0 to full scale over SizeTime: with SizeTime 0.5 and 0.25 left, the
                // scale is halved. SizeTimeLeft above zero implies SizeTime above zero, so this
                // never divides by zero.
                tempScale *= (1f - (SizeTimeLeft / SizeTime));
            }

            // Calculate color fade.
            if (LifeLeft <= 0.25f * LifeSpan)
            {
                // In the last quarter of LifeSpan the alpha multiplier falls linearly to 0, capped
                // at the colour's own alpha: LifeSpan 4 with 0.5 left gives 0.5/1 = 0.5.
                tempColor = color * MathHelper.Clamp(LifeLeft / (0.25f * LifeSpan), 0f, color.A / 255f);
            }

            // Draw the score message.
            batch.DrawString(Program.fontChat, score, position, tempColor, rotation, halfSize, tempScale, SpriteEffects.None, 0f);
        }
    }

    internal class FloatingScores : IEnumerable
    {
        // Variables.
        public ArrayList scoreList;

        // -- Accessors. --
        // Return null if the index is outside the bounds of the array.
        public FloatingScore this[int index]
        {
            // Any exception, such as from an out-of-range index, yields null, and the as cast also
            // yields null for an element that is not a FloatingScore.
            get
            {
                try
                {
                    return scoreList[index] as FloatingScore;
                }
                catch
                {
                    return null;
                }
            }
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return scoreList.GetEnumerator();
        }

        // -- Core methods. --
        public FloatingScores() 
        {
            scoreList = new ArrayList();
        }
        public int Add(FloatingScore spriteFontFloatScore)
        {
            scoreList.Add(spriteFontFloatScore);
            return scoreList.Count - 1;
        }
        public int[] Add(params FloatingScore[] spriteFontFloatScoreList)
        {
            int[] index = new int[spriteFontFloatScoreList.Length];

            for (int i = 0; i < spriteFontFloatScoreList.Length; i++)
            {
                index[i] = scoreList.Add(spriteFontFloatScoreList[i]);
            }

            return index;
        }
        public void Remove(int index)
        {
            scoreList.RemoveAt(index);
        }
        public void Remove(params int[] indexList)
        {
            // Removes the highest index first so earlier removals don't shift the ones still
            // pending: [1,3] removes 3, then 1. A repeated index removes whatever slid into that
            // slot, or throws if none is left.
            foreach (int index in indexList.OrderByDescending(i => i))
            {
                scoreList.RemoveAt(index);
            }
        }
        public void Remove(FloatingScore spriteFontFloatScore)
        {
            scoreList.Remove(spriteFontFloatScore);
        }
        public void Remove(params FloatingScore[] spriteFontFloatScoreList)
        {
            for (int i = 0; i < spriteFontFloatScoreList.Length; i++)
            {
                scoreList.Remove(spriteFontFloatScoreList[i]);
            }
        }
        internal void Clear()
        {
            scoreList.Clear();
        }
        internal void Update()
        {
            if (scoreList.Count == 0) { return; }

            // Check the list and remove dead scores.
            ArrayList deadScores = new ArrayList();
            foreach (FloatingScore score in this)
            {
                score.Update();

                if (!score.alive)
                {
                    deadScores.Add(score);
                }
            }
            // Dead scores are removed after the loop because changing the ArrayList during its
            // foreach throws InvalidOperationException.
            foreach (FloatingScore score in deadScores)
            {
                Remove(score);
            }
        }
        public void Draw(SpriteBatch batch)
        {
            // Draw the status messages.
            foreach (FloatingScore score in this)
            {
                score.Draw(batch);
            }
        }
    }
}
