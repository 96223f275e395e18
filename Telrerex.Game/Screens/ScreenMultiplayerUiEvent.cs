/*
 * Keeps a short stack of kill and event announcements at the top right of the screen. Each row
 * shows two coloured names around a weapon label. AddEvent appends a row, drops the oldest once
 * more than ENTRY_LIMIT are held, and restacks every row. Update counts one shared timer down and
 * removes the oldest row when it runs out, fading that row during its last second. Every removal
 * resets the timer, so rows leave one at a time, eventTimeLimit seconds apart.
 */
using System.Collections.Generic;
using Telrerex.Engine.Interface;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Telrerex.Game.Screens
{
    class ScreenMultiplayerUiEvent : ScreenMultiplayerUiBase
    {
        /// <summary>
        /// Used twice: as the top of the first row, and as the right margin subtracted inside
        /// ObjectEventString.Left.
        /// </summary>
        public const int ENTRY_OFFSET = 20;
        public const int ENTRY_LIMIT = 7;

        private List<ObjectEventString> eventStrings; // announcements for kills and other events.

        /// <summary>
        /// Despite its name this holds the seconds left before the oldest row is removed. Update
        /// counts it down and DeleteOldestEvent refills it from eventTimeLimit, so after the list
        /// empties the next event starts with a full five seconds.
        /// </summary>
        float eventTimeLimit = 5;
        float eventTimeElapsed = 5;

        public ScreenMultiplayerUiEvent(ScreenMultiplayer screenDefault)
        {
            this.screenDefault = screenDefault;
        }

        public override void LoadContent()
        {
            eventStrings = new List<ObjectEventString>();

            AddVisibilityCommand("draw.screen.event");

            ReloadInterface();
            base.LoadContent();
        }

        public override void ReloadInterface()
        {
            RepositionEvents();
        }

        public override void Update(GameTime gameTime)
        {
            if (eventStrings.Count <= 0) { return; }

            eventTimeElapsed -= Globals.Delta;
            if (eventTimeElapsed <= 0)
            {
                DeleteOldestEvent();
                return;
            }

            // Only the oldest row fades. The ratio remaining/(0.25*limit) only takes effect once
            // it drops under the 0.8 cap. With a limit of 5, the window is 1.25 s, so fading
            // really starts at 1.0 s left (fade 0.8), and at 0.5 s left fade is 0.4.
            eventStrings[0].fade = eventTimeElapsed <= 0.25f * eventTimeLimit ? MathHelper.Clamp(eventTimeElapsed / (0.25f * eventTimeLimit), 0, 0.8f) : 0.8f;
        }

        public override void DrawScreen(GameTime gameTime)
        {
            Manager.Batch.Begin();
            foreach (ObjectEventString s in eventStrings)
                s.Draw(Manager.Batch);
            Manager.Batch.End();
        }

        public void AddEvent(string name1, string name2, string weapon, Color color1, Color color2)
        {
            ObjectEventString item = new ObjectEventString(Manager.Configuration.screenWidth, name1, name2, weapon, color1, color2);
            eventStrings.Add(item);
            // Over the limit, the oldest row goes at once, which also restarts the timer for the
            // row that becomes oldest.
            if (eventStrings.Count > ENTRY_LIMIT)
            {
                DeleteOldestEvent();
            }
            RepositionEvents();
        }

        public void DeleteOldestEvent()
        {
            // Needs at least one entry, since RemoveRange throws on an empty list; Update and
            // AddEvent only call this with rows present.
            eventStrings.RemoveRange(0, 1);

            eventTimeElapsed = eventTimeLimit;
            RepositionEvents();
        }

        public void RepositionEvents()
        {
            int Y = ENTRY_OFFSET;
            for (int i = 0; i < eventStrings.Count; i++)
            {
                // Left takes the screen width and right-aligns the row itself, so rerunning this
                // after a resolution change moves every row to the new edge.
                eventStrings[i].Left = Manager.Configuration.screenWidth;
                eventStrings[i].Top = Y;
                // Rows stack downward with a 5 px gap; each row's height comes from its first name
                // label only.
                Y += (int)eventStrings[i].Height + 5;
            }
        }

        private class ObjectEventString
        {
            public Telrerex.Engine.Interface.Label player1;
            public Telrerex.Engine.Interface.Label player2;
            public Telrerex.Engine.Interface.Label weapon;

            /// <summary>
            /// Multiplies each label's colour at draw time. The weapon label's own colour is
            /// already White*0.8, so it shows at 0.64 when fade is 0.8.
            /// </summary>
            public float fade = 0.8f;

            public ObjectEventString(int width, string name1, string name2, string nameWeapon, Color color1, Color color2)
            {
                player1 = new Telrerex.Engine.Interface.Label(Program.fontChat, name1)
                {
                    Color = color1
                };
                player2 = new Telrerex.Engine.Interface.Label(Program.fontChat, name2)
                {
                    Color = color2
                };
                weapon = new Telrerex.Engine.Interface.Label(Program.fontChat, nameWeapon)
                {
                    Color = Color.White * 0.8f
                };
                Left = width;
            }

            public float Left
            {
                set
                {
                    // The incoming value is the screen's right edge, and rows end ENTRY_OFFSET to
                    // its left. player2 is rightmost, the weapon sits left of it and player1
                    // leftmost, with 7 px gaps between them. Example: width 800 with label widths
                    // player1 50, weapon 40 and player2 60 puts player2 at 720, the weapon at 673
                    // and player1 at 616. Empty player2 text drops the weapon's gap.
                    value -= ENTRY_OFFSET;
                    float wW = weapon.Width + (player2.Text != "" ? 7 : 0);
                    float p1W = player1.Width + 7;
                    float p2W = player2.Width;
                    player1.Left = (int)(value - p1W - p2W - wW);
                    player2.Left = (int)(value - p2W);
                    weapon.Left = (int)(value - p2W - wW);
                }
            }

            public float Top
            {
                set
                {
                    player1.Top = (int)value;
                    player2.Top = (int)value;
                    weapon.Top = (int)value;
                }
            }

            public float Height
            {
                get
                {
                    return player1.Height;
                }
            }

            public void Draw(SpriteBatch batch)
            {
                player1.Draw(batch, player1.Color * fade);
                player2.Draw(batch, player2.Color * fade);
                weapon.Draw(batch, weapon.Color * fade);
            }
        }
    }
}
