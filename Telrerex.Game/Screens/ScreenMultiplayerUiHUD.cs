/*
 * Draws the bottom-centre combat HUD: health and ammo bars with icons and numbers, an optional
 * skill bar to their left, a centred out-of-bounds warning and a timed server message panel.
 * LoadContent builds every element at the origin, and ReloadInterface then places them all from
 * the screen size and the hasSkill flag, so layout must be rerun after either changes. Game code
 * pushes values through the Change methods, which resize bar foregrounds and re-align labels whose
 * text width changed; DrawScreen paints whatever state they left. Update only counts down the
 * server message and hides it after five seconds.
 */
using System.Collections.Generic;
using Telrerex.Engine.Interface;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Telrerex.Engine;
using Microsoft.Xna.Framework.Input;

namespace Telrerex.Game.Screens
{
    class ScreenMultiplayerUiHUD : ScreenMultiplayerUiBase
    {
        public bool outOfBounds;
        public bool serverMessage;
        public bool hasSkill;

        /// <summary>
        /// Bars come in pairs: each background is 2 px wider and taller than its foreground, and
        /// the foreground is placed 1 px inside it, leaving a 1 px dark frame. The foreground width
        /// is what the Change methods scale.
        /// </summary>
        private Box boxHealthBackground, boxHealthForeground, boxAmmoBackground, boxAmmoForeground, boxSkillBackground, boxSkillForeground, boxOutOfBounds, boxServerMessage;
        /// <summary>
        /// These boxes are never drawn themselves; DrawIconWithShadow only uses their rectangle and
        /// colour to place sprites cut from textureIcons.
        /// </summary>
        private Box iconHealthPosition, iconAmmoPosition, iconGrenadePosition;
        private Rectangle iconHealthSprite, iconAmmoSprite, iconGrenadeSprite;
        private Label labelHealth, labelWeapon, labelSkill, labelAmmoAvailable, labelAmmoReserve, labelGrenade;
        private Label labelBoundsTitle, labelBoundsMessage;
        private List<Label> labelsServerMessage;
        private Texture2D textureIcons;
        /// <summary>
        /// Seconds the server message stays up. A value above zero means a message is showing and
        /// counting down.
        /// </summary>
        private float timeServerMessageElapsed;

        private Rectangle shadowRect;

        /// <summary>
        /// Multiplying an XNA Color by a float scales all four channels, giving translucent tints
        /// suited to premultiplied alpha blending.
        /// </summary>
        private Color healthNormal = new Color(255, 36, 20) * 0.4f;
        private Color ammoNormal = new Color(0, 89, 255) * 0.4f;
        private Color ammoDeactivated = new Color(96, 96, 96) * 0.4f;
        private Color skillNormal = new Color(255, 184, 71) * 0.4f;
        private Color skillUsing = new Color(255, 184, 71) * 0.7f;

        /// <summary>
        /// The last shown server message, kept so ReloadInterface can rewrap it after the screen
        /// size changes.
        /// </summary>
        private string origServerMessage = "";

        /* Health Bar | Clip & Ammo | Weapon | Grenade */
        public ScreenMultiplayerUiHUD(ScreenMultiplayer screenDefault)
        {
            this.screenDefault = screenDefault;
        }

        public override void LoadContent()
        {
            textureIcons = Manager.Content.Load<Texture2D>("GUI/Icons");

            AddVisibilityCommand("draw.screen.hud");

            boxHealthBackground = new Box(Globals.TextureBlank, 0, 0, 92, 8, Color.Black * 0.4f);
            boxHealthForeground = new Box(Globals.TextureBlank, 0, 0, 90, 6, healthNormal);

            boxAmmoBackground = new Box(Globals.TextureBlank, 0, 0, 132, 8, Color.Black * 0.4f);
            boxAmmoForeground = new Box(Globals.TextureBlank, 0, 0, 130, 6, ammoNormal);

            boxSkillBackground = new Box(Globals.TextureBlank, 0, 0, 92, 8, Color.Black * 0.4f);
            boxSkillForeground = new Box(Globals.TextureBlank, 0, 0, 90, 6, skillNormal);

            boxOutOfBounds = new Box(Globals.TextureBlank, 0, 0, 450, 100, Color.Black * 0.7f);

            boxServerMessage = new Box(Globals.TextureBlank, 0, 0, 450, 60, Color.Black * 0.7f);

            iconHealthPosition = new Box(Globals.TextureBlank, 0, 0, 16, 16, Color.White * 0.7f);
            iconAmmoPosition = new Box(Globals.TextureBlank, 0, 0, 16, 16, Color.White * 0.7f);
            iconGrenadePosition = new Box(Globals.TextureBlank, 0, 0, 16, 16, Color.White * 0.7f);

            iconHealthSprite = new Rectangle(240, 224, 16, 16);
            iconAmmoSprite = new Rectangle(240, 240, 16, 16);
            iconGrenadeSprite = new Rectangle(256, 224, 16, 16);

            labelHealth = new Label(Program.fontChat, "0")
            {
                Shadow = true,
                Color = Color.White * 0.9f
            };

            labelWeapon = new Label(Program.fontChatSmall, "Weapon")
            {
                Shadow = true,
                Color = Color.White * 0.5f
            };

            labelSkill = new Label(Program.fontChatSmall, "Skill")
            {
                Shadow = true,
                Color = Color.White * 0.5f
            };

            labelAmmoAvailable = new Label(Program.fontChat, "0")
            {
                Shadow = true,
                Color = Color.White * 0.9f
            };

            labelAmmoReserve = new Label(Program.fontChatSmall, "0")
            {
                Shadow = true,
                Color = Color.White * 0.5f
            };

            labelGrenade = new Label(Program.fontChat, "0")
            {
                Shadow = true,
                Color = Color.White * 0.9f
            };

            labelBoundsTitle = new Label(Program.fontSubtitle, "Bounds Title")
            {
                Color = Color.OrangeRed * 1f,
                MaximumWidth = boxOutOfBounds.Width - 15
            };

            labelBoundsMessage = new Label(Program.fontSubtitle, "Bounds Message")
            {
                Color = Color.OrangeRed * 0.8f,
                MaximumWidth = boxOutOfBounds.Width - 15
            };

            labelsServerMessage = new List<Label>();


            ReloadInterface();
            base.LoadContent();
        }
        public override void ReloadInterface()
        {
            // Total row width is health 92 + gap 10 + ammo 132 = 234, plus 10 + 92 for the skill
            // bar. The skill bar sits left of health, so start (health's left edge) is pushed
            // right by the bar's width plus gap. On an 800 px screen without skill, health spans
            // 283 to 375 and ammo 385 to 517. With skill, start is 334 and the skill bar spans 232
            // to 324, so the whole group stays centred.
            float width = boxHealthBackground.Width + 10 + boxAmmoBackground.Width + (hasSkill ? 10 + boxSkillBackground.Width : 0);
            float start = (Manager.Configuration.screenWidth - width) / 2 + (hasSkill ? boxSkillBackground.Width + 10 : 0);

            // The 8 is the bar height, so the bars end 30 px above the bottom edge.
            boxHealthBackground.Position = new Vector2(start, Manager.Configuration.screenHeight - 8 - 30);
            boxHealthForeground.Position = new Vector2(boxHealthBackground.Left + 1, boxHealthBackground.Top + 1);

            float healthWidth = iconHealthPosition.Width + labelHealth.Width + 6;
            // Icon, 6 px gap and number are centred as one group, 3 px above the health bar.
            iconHealthPosition.Position = new Vector2(boxHealthBackground.Left + (boxHealthBackground.Width - healthWidth) / 2, boxHealthBackground.Top - iconHealthPosition.Height - 3);
            labelHealth.Position = new Vector2(iconHealthPosition.Right + 6, iconHealthPosition.Top + 1);

            boxAmmoBackground.Position = new Vector2(boxHealthBackground.Right + 10, boxHealthBackground.Top);
            boxAmmoForeground.Position = new Vector2(boxAmmoBackground.Left + 1, boxAmmoBackground.Top + 1);
            iconAmmoPosition.Position = new Vector2(boxAmmoBackground.Left + 1, boxAmmoBackground.Top - iconAmmoPosition.Height - 3);
            labelAmmoAvailable.Position = new Vector2(iconAmmoPosition.Right + 6, iconAmmoPosition.Top + 1);
            labelAmmoReserve.Position = new Vector2(labelAmmoAvailable.Right + 3, labelAmmoAvailable.Top + 2);

            labelWeapon.Position = new Vector2(boxAmmoBackground.Left + 1, boxAmmoBackground.Bottom + 2);

            // The grenade icon is right-aligned to the ammo bar, on the ammo icon's line, and its
            // count is placed to the icon's left.
            iconGrenadePosition.Position = new Vector2(boxAmmoBackground.Right - iconGrenadePosition.Width - 1, iconAmmoPosition.Top);
            labelGrenade.Position = new Vector2(iconGrenadePosition.Left - labelGrenade.Width - 6, iconGrenadePosition.Top + 1);

            boxSkillBackground.Position = new Vector2(boxHealthBackground.Left - boxSkillBackground.Width - 10, boxHealthBackground.Top);
            boxSkillForeground.Position = new Vector2(boxSkillBackground.Left + 1, boxSkillBackground.Top + 1);
            labelSkill.Position = new Vector2(boxSkillBackground.Right - labelSkill.Width - 1, boxSkillBackground.Bottom + 2);

            // Centred horizontally and raised 150 px above the vertical centre of the screen.
            boxOutOfBounds.Position = new Vector2((Manager.Configuration.screenWidth - boxOutOfBounds.Width) / 2, (Manager.Configuration.screenHeight - boxOutOfBounds.Height) / 2 - 150);
            labelBoundsTitle.Center(boxOutOfBounds.Width, boxOutOfBounds.Height, boxOutOfBounds.Position);
            labelBoundsMessage.Center(boxOutOfBounds.Width, boxOutOfBounds.Height, boxOutOfBounds.Position);

            // Both labels were centred on the same point, so the title moves up and the message
            // down by half their heights, stacking the two lines around the panel centre.
            labelBoundsTitle.Top -= labelBoundsTitle.Height / 2;
            labelBoundsMessage.Top += labelBoundsMessage.Height / 2;

            // This is only the starting position; ChangeServerMessage resizes the panel and
            // re-pins its bottom edge.
            boxServerMessage.Position = new Vector2((Manager.Configuration.screenWidth - boxServerMessage.Width) / 2, Manager.Configuration.screenHeight - boxServerMessage.Height - 100);

            // ChangeServerMessage rebuilds the wrapped lines against the new layout but restarts
            // the countdown at five seconds. The remaining time is therefore saved and restored so
            // the message keeps its original expiry.
            if (timeServerMessageElapsed > 0)
            {
                float time = timeServerMessageElapsed;
                ChangeServerMessage(true, origServerMessage);
                timeServerMessageElapsed = time;
            }
        }
        public override void Update(GameTime gameTime)
        {
            if (timeServerMessageElapsed > 0)
            {
                timeServerMessageElapsed -= Globals.Delta;
                if (timeServerMessageElapsed <= 0)
                {
                    // Hides the panel without clearing its labels; they are rebuilt on the next
                    // message.
                    ChangeServerMessage(false);
                }
            }
        }
        public override void DrawScreen(GameTime gameTime)
        {
            Manager.Batch.Begin();

            // Each background is drawn before its foreground, and the overlays come last so they
            // sit on top of the bars.
            boxHealthBackground.Draw(Manager.Batch);
            boxHealthForeground.Draw(Manager.Batch);

            boxAmmoBackground.Draw(Manager.Batch);
            boxAmmoForeground.Draw(Manager.Batch);

            if (hasSkill)
            {
                boxSkillBackground.Draw(Manager.Batch);
                boxSkillForeground.Draw(Manager.Batch);
            }

            DrawIconWithShadow(iconHealthPosition, iconHealthSprite);
            DrawIconWithShadow(iconAmmoPosition, iconAmmoSprite);
            DrawIconWithShadow(iconGrenadePosition, iconGrenadeSprite);

            labelHealth.Draw(Manager.Batch);
            labelWeapon.Draw(Manager.Batch);

            if (hasSkill)
            {
                labelSkill.Draw(Manager.Batch);
            }

            labelAmmoAvailable.Draw(Manager.Batch);
            labelAmmoReserve.Draw(Manager.Batch);

            labelGrenade.Draw(Manager.Batch);

            if (outOfBounds)
            {
                boxOutOfBounds.Draw(Manager.Batch);
                labelBoundsTitle.Draw(Manager.Batch);
                labelBoundsMessage.Draw(Manager.Batch);
            }

            if (serverMessage)
            {
                boxServerMessage.Draw(Manager.Batch);
                foreach (Label l in labelsServerMessage)
                {
                    l.Draw(Manager.Batch);
                }
            }

            Manager.Batch.End();
        }

        private void DrawIconWithShadow(Box box, Rectangle sprite)
        {
            // The shadow is the same sprite drawn in black, 1 px down and right, with the icon
            // then drawn over it in the box's colour.
            shadowRect.X = box.Rectangle.Left + 1;
            shadowRect.Y = box.Rectangle.Top + 1;
            shadowRect.Width = box.Rectangle.Width;
            shadowRect.Height = box.Rectangle.Height;
            Manager.Batch.Draw(textureIcons, shadowRect, sprite, Color.Black);
            Manager.Batch.Draw(textureIcons, box.Rectangle, sprite, box.Color);
        }

        public void ChangeHealth(int value, int max = 100)
        {
            // The foreground fills the 90 px inside the frame in proportion to value/max; for
            // example, 50 of 100 gives 45.
            boxHealthForeground.Width = (boxHealthBackground.Width - 2) * value / max;
            labelHealth.Text = value.ToString();

            // The number of digits changes the label width, so the icon and number are recentred
            // over the bar on every change.
            float healthWidth = iconHealthPosition.Width + labelHealth.Width + 6;
            iconHealthPosition.Left = boxHealthBackground.Left + (boxHealthBackground.Width - healthWidth) / 2;
            labelHealth.Left = iconHealthPosition.Right + 6;
        }

        public void ChangeAmmo(int value, int max, int total, bool width = true)
        {
            // Passing width false updates only the numbers and leaves the bar to ChangeAmmoTimer.
            if (width)
            {
                // A max of zero or less shows a full bar instead of dividing by it.
                if (max > 0)
                {
                    boxAmmoForeground.Width = (boxAmmoBackground.Width - 2) * value / max;
                }
                else
                {
                    boxAmmoForeground.Width = (boxAmmoBackground.Width - 2);
                }
            }

            labelAmmoAvailable.Text = value.ToString();
            // A total of -1 shows an infinity sign for unlimited reserve.
            labelAmmoReserve.Text = total == -1 ? "∞" : total.ToString();
            // The reserve text follows the available count, so it moves whenever that count's
            // width changes.
            labelAmmoReserve.Left = labelAmmoAvailable.Right + 3;
        }

        public void ChangeAmmoTimer(float time, float max)
        {
            // The bar grows as time runs down. With max 4, time 4 gives width 0, time 1 gives 97.5
            // of 130, and time 0 fills the bar.
            boxAmmoForeground.Width = (boxAmmoBackground.Width - 2) * (max - time) / max;
        }

        public void ChangeAmmoColor(bool enabled)
        {
            boxAmmoForeground.Color = enabled ? ammoNormal : ammoDeactivated;
        }

        public void ChangeWeapon(string value)
        {
            labelWeapon.Text = value;
        }

        public void ChangeSkill(string value)
        {
            labelSkill.Text = value;
            // The skill label is right-aligned under the skill bar, so it is re-placed whenever
            // its text changes.
            labelSkill.Left = boxSkillBackground.Right - labelSkill.Width - 1;
        }

        public void ChangeGrenade(string value)
        {
            labelGrenade.Text = value;
            // The grenade count is right-aligned against the icon's left edge with a 6 px gap, so
            // it is re-placed as its width changes.
            labelGrenade.Left = iconGrenadePosition.Left - labelGrenade.Width - 6;
        }
        public void ChangeSkillDisplay(bool visible)
        {
            bool old = hasSkill;
            hasSkill = visible;

            // Layout is rerun only when the flag actually flips, because adding or removing the
            // skill bar shifts the centre of the whole group.
            if (old != visible)
            {
                ReloadInterface();
            }
        }
        public void ChangeSkillColor(bool enabled, bool used = false)
        {
            // used takes precedence over enabled; a disabled skill reuses the grey ammoDeactivated
            // tint.
            boxSkillForeground.Color = (used ? skillUsing : (enabled ? skillNormal : ammoDeactivated));
        }
        public void ChangeSkillTimer(float time, float max)
        {
            // Same fill-as-time-drops rule as ChangeAmmoTimer, applied over the 90 px skill bar.
            boxSkillForeground.Width = (boxSkillBackground.Width - 2) * ((max - time) / max);
        }

        public void ChangeOutOfBounds(bool visible, int time = 0)
        {
            outOfBounds = visible;
            // Hiding leaves the old text in place. Showing sets both lines and recentres them,
            // because their widths change with the time shown.
            if (visible)
            {
                labelBoundsTitle.Text = "You are where you shouldn't be!";
                labelBoundsMessage.Text = string.Format("{0} seconds remaining...", time);

                labelBoundsTitle.Center(boxOutOfBounds.Width, boxOutOfBounds.Height, boxOutOfBounds.Position);
                labelBoundsMessage.Center(boxOutOfBounds.Width, boxOutOfBounds.Height, boxOutOfBounds.Position);

                labelBoundsTitle.Top -= labelBoundsTitle.Height / 2;
                labelBoundsMessage.Top += labelBoundsMessage.Height / 2;
            }
        }
        public void ChangeServerMessage(bool visible, string message = "")
        {
            serverMessage = visible;

            if (visible)
            {
                labelsServerMessage.Clear();

                float labelStartingY = Manager.Configuration.screenHeight - 85; // 10 for bottom padding
                float finalHeight = 0;
                // Lines are wrapped to the panel's inner width and then built from the last line
                // to the first, so the panel grows upward from a fixed bottom.
                string[] wrappedText = Label.Wrap(Program.fontSubtitle, message, boxServerMessage.Width - 15, Label.WrapType.Ellipses, true, true).Split('\n');

                for (int i = wrappedText.Length - 1; i >= 0; i--)
                {
                    string text = wrappedText[i];
                    Label label = new Label(Program.fontSubtitle, text);
                    // This left edge works out to the panel's left plus half its spare width,
                    // which centres each line. Each label is placed 2 px above the one before it.
                    label.Position = new Vector2(boxServerMessage.Left + 10 + (boxServerMessage.Width - label.Width - 20) / 2, labelStartingY - label.Height - 2);
                    label.Color = Color.White * 0.7f;
                    labelsServerMessage.Add(label);
                    labelStartingY -= label.Height + 2;
                    finalHeight += label.Height + 2;
                }

                // Panel height is the stacked lines plus 18 px, with the bottom pinned at
                // screenHeight - 75. For two 20 px lines, finalHeight is 44 and the height is 62,
                // so the panel spans screenHeight - 137 to screenHeight - 75 and the top line
                // starts 8 px below its top.
                boxServerMessage.Height = finalHeight + 18;
                boxServerMessage.Bottom = (Manager.Configuration.screenHeight - 75);

                // Every new message restarts the five-second countdown that Update runs.
                timeServerMessageElapsed = 5;
                origServerMessage = message;
            }
        }
        public void Reactivate(string weapon, int health, int healthMax, int ammo, int ammoMax, int ammoTotal)
        {
            // Resets health, the ammo numbers and bar, the enabled ammo colour and the weapon name
            // together; the skill and grenade displays are left as they were.
            ChangeHealth(health, healthMax);
            ChangeAmmo(ammo, ammoMax, ammoTotal);
            ChangeAmmoColor(true);
            ChangeWeapon(weapon);
        }
    }
}
