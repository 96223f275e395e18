/*
 * Draws the multiplayer chat box in a screen corner, lays out received messages from the bottom
 * up, and handles typing and sending a line. Write inserts each new message at the front of
 * chatLines, so index 0 is the newest, then calls Scroll. Scroll positions the lines that fit from
 * a start index and records that visible range for DrawScreen and the scroll-wheel checks.
 * ToggleWrite opens or closes the input line. While the input is closed, Update counts time and
 * hides the window after the configured timeout; Write and closing the input reset that count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Telrerex.Engine;
using Telrerex.Engine.Interface;

namespace Telrerex.Game.Screens
{
    class ScreenMultiplayerUiChat : ScreenMultiplayerUiBase
    {
        /// <summary>
        /// True while the input line is open; it pauses the hide timer and switches DrawScreen to
        /// the darker box and input elements.
        /// </summary>
        public bool visibleInput = false;
        public string message = "";

        Box boxMain;
        Box boxMainD;
        Box boxWrite;
        Box boxScroll;

        Label textMessage;
        Label textSendTo;
        List<LabelChat> chatLines;
        /// <summary>
        /// The visible slice of chatLines runs from chatLinesIndexCurrent up to but not including
        /// chatLinesIndexLimit; only Scroll sets these two.
        /// </summary>
        int chatLinesIndexCurrent = 0;
        int chatLinesIndexLimit = 0;

        public bool sendToTeam = false;
        /// <summary>
        /// Seconds since the window was last shown or the input was closed, compared with
        /// chatWindowTimeout in Update.
        /// </summary>
        float timeElapsed = 0;

        public ScreenMultiplayerUiChat(ScreenMultiplayer screenDefault)
        {
            this.screenDefault = screenDefault;
        }

        public override void LoadContent()
        {
            AddVisibilityCommand("draw.screen.chat");

            // boxMain is drawn while only reading and boxMainD while typing; they always share one
            // position.
            boxMain = new Box(Globals.TextureBlank, 0, 0, 380, 150, Color.Black * 0.4f);
            boxMainD = new Box(Globals.TextureBlank, 0, 0, 380, 150, Color.Black * 0.8f);
            boxWrite = new Box(Globals.TextureBlank, 0, 0, 380, 25, Color.Black * 0.8f);
            boxScroll = new Box(Globals.TextureBlank, 0, 0, 4, 0, Color.White * 0.08f);
            textSendTo = new Label(Program.fontChat, "<ALL>") { Color = Color.White * 0.9f };
            textMessage = new Label(Program.fontChat, "_") { Color = Color.White * 0.7f };
            chatLines = new List<LabelChat>();

            // ReloadInterface positions every element relative to boxMain, so it must run after
            // the boxes above exist.
            ReloadInterface();
            base.LoadContent();
        }

        public override void ReloadInterface()
        {
            // Any position not handled below keeps a 20-pixel margin from the top-left corner.
            int x = 20, y = 20;
            switch (Manager.Configuration.chatWindowPosition)
            {
                case Core.ManagerConfig.CornerWindowPosition.TopRight:
                    x = Manager.Configuration.screenWidth - (int)boxMain.Width - 20;
                    y = 20;
                    break;
                case Core.ManagerConfig.CornerWindowPosition.BottomLeft:
                    x = 20;
                    // Bottom positions also leave room for the 25-pixel input box and its 1-pixel
                    // gap under boxMain, so the input line ends 20 pixels above the screen edge.
                    y = Manager.Configuration.screenHeight - (int)boxMain.Height - 20 - (25 + 1);
                    break;
                case Core.ManagerConfig.CornerWindowPosition.BottomRight:
                    x = Manager.Configuration.screenWidth - (int)boxMain.Width - 20;
                    y = Manager.Configuration.screenHeight - (int)boxMain.Height - 20 - (25 + 1);
                    break;
            }

            boxMain.Position = new Vector2(x, y);
            boxMainD.Position = new Vector2(x, y);
            boxWrite.Position = new Vector2(x, boxMain.Bottom + 1);
            // The scroll handle sits in the rightmost pixels of the box; Scroll sets its Top and
            // Height.
            boxScroll.Position = new Vector2(boxWrite.Right - 5, boxMain.Top);
            textSendTo.Position = new Vector2(boxWrite.Left + 10, boxWrite.Top + 5);
            textMessage.Position = new Vector2(textSendTo.Right, textSendTo.Top);

            // Re-lays out the visible lines at the new position; passing true keeps this from
            // showing the window or restarting its timer.
            Scroll(chatLinesIndexCurrent, true);
        }

        public override void Update(GameTime gameTime)
	    {
            // While typing, the window stays open because the timer does not advance.
            if (visibleInput) return;

		    this.timeElapsed += Globals.Delta;

            if (this.timeElapsed > Manager.Configuration.chatWindowTimeout)
                ToggleMessages(false);
	    }

        public override void UpdateInput(GameTime gameTime)
        {
	    	if (Manager.Input.KeyPressed(Manager.Configuration.KEY_OPTION_CANCEL))
	    	{
                this.ToggleWrite(false);
                return;
            }
            else if (Manager.Input.KeyPressed(Manager.Configuration.KEY_OPTION_CONFIRM))
            {
                // Empty or whitespace-only text is not sent, but the input still closes.
                this.message = this.message.Trim();

                if (this.message.Length > 0)
                    this.screenDefault.network.SendChatMessage(this.message, this.sendToTeam);

                this.ToggleWrite(false);
                return;
            }
            else if (Manager.Input.ScrollWheel != 0)
            {
                // A positive wheel moves the start index toward 0, the newest message; a negative
                // wheel moves it toward older lines, but only while some lie beyond
                // chatLinesIndexLimit.
                if (Manager.Input.ScrollWheel > 0)
                {
                    if (chatLinesIndexCurrent > 0)
                        Scroll(chatLinesIndexCurrent - 1, true);
                }
                else
                {
                    if(chatLinesIndexLimit < chatLines.Count)
                        Scroll(chatLinesIndexCurrent + 1, true);
                }
            }

		    string typedText = Manager.Input.TypedText;
		    string value = message;
	
		    if (typedText != "")
		    {
			    // Characters are applied in typing order to a copy of message, so backspaces and
			    // the length cap act as they were typed.
			    foreach (char currentChar in typedText)
			    {
				    if (currentChar == '\n') continue;

				    // Character code 8 is backspace; it removes the last character and does
				    // nothing on an empty value.
				    if (currentChar == 8)
	    			{
                        if (value.Length > 0)
                        {
                            value = value.Remove(value.Length - 1, 1);
                        }
                    }
				    else if (value.Length <= Consts.CHAT_CHAR_LIMIT)
				    {
                        // Line breaks, tabs, backspace characters and backslashes are stripped, so
                        // such a key adds nothing.
                        value += currentChar.ToString().Replace("\n", "").Replace("\t", "").Replace("\r", "").Replace("\b", "").Replace("\\", "");
					
					    if (value.Length > Consts.CHAT_CHAR_LIMIT)
                            value = value.Substring(0, Consts.CHAT_CHAR_LIMIT);
				    }
			    }
		    }

            if (value != message)
            {
                // Rewrapped at 280 pixels with a trailing underscore as the cursor, and only when
                // the text changed.
                this.textMessage.Text = Label.Wrap(this.textMessage.Font, value + "_", 280, Label.WrapType.Start, true, false);
            }

            this.message = value;
        }

        public override void DrawScreen(GameTime gameTime)
        {
            Manager.Batch.Begin();

            if (this.visibleInput)
            {
                this.boxMainD.Draw(Manager.Batch, Globals.TextureBlank);
                this.boxWrite.Draw(Manager.Batch, Globals.TextureBlank);
                this.boxScroll.Draw(Manager.Batch, Globals.TextureBlank);

                this.textSendTo.Draw(Manager.Batch);
                this.textMessage.Draw(Manager.Batch);
            }
            else
            {
                this.boxMain.Draw(Manager.Batch, Globals.TextureBlank);
            }


            // Only lines Scroll positioned in this range are drawn; lines outside it keep stale
            // positions.
            for (int i = chatLinesIndexCurrent; i < chatLinesIndexLimit; i++)
            {
                chatLines[i].Draw(Manager.Batch);
            }

            Manager.Batch.End();
        }

        public void ToggleWrite(bool value)
        {
            if (value)
            {
                this.Show();
                this.visibleInput = true;

                string currentText = Manager.Input.TypedText;
                // Whether the message goes to the team is fixed by the team-chat key being pressed
                // in the same frame the input opens.
                sendToTeam = Manager.Input.KeyPressed(Manager.Configuration.KEY_CHAT_TO_TEAM);
                string team = sendToTeam ? "TEAM" : "ALL";

                this.message = "";
                this.textSendTo.Text = "<" + team + "> ";
                this.textMessage.Text = "_";
                // The prefix width differs between <ALL> and <TEAM>, so the message label is moved
                // to follow it.
                this.textMessage.Left = this.textSendTo.Right;

                this.CanFocus = true;
            }
            else
            {
                this.Hide(false);

                this.CanFocus = false;
                this.visibleInput = false;
                // Resetting the timer keeps the messages on screen for a full timeout after the
                // input closes.
                this.timeElapsed = 0;
            }
        }

        public void ToggleMessages(bool value)
        {
            if (value)
            {
                this.Show();
                // Each show restarts the timeout count.
                this.timeElapsed = 0;
            }
            else
            {
                this.Hide(false);
            }
        }

        public void Write(byte index, string name, string message, string receiver, Team team)
        {
            Color color = Consts.COLOR_NAME_DEFAULT;

            // The local player's messages and indices missing from players use the default name
            // color; others use that player's name color.
            if (index != this.screenDefault.network.playerIndex && this.screenDefault.network.players.ContainsKey(index))
                color = this.screenDefault.network.players[index].drawNameColor;

            LabelChat label = new LabelChat();
            // With a non-empty receiver the prefix reads "[RECEIVER] name: " with the receiver
            // upper-cased; otherwise it is "name: ".
            label.labelName = new Label(Program.fontChat, string.Format(receiver != "" ? "[{0}] {1}: " : "{1}: ",  receiver.ToUpper(), name)) {Color = color * 0.9f };
            // The message wraps to the width left after the name and a 30-pixel margin, so its
            // lines stay right of the name.
            label.labelMessage = new Label(Program.fontChat, Label.Wrap(Program.fontChat, message, boxMain.Width - label.labelName.Width - 30, Label.WrapType.Default, true, false)) {Color = Color.White * 0.7f };
            
            // Newest first: the message goes to index 0 and the view jumps back to it, which also
            // shows the window and restarts its timer.
            chatLines.Insert(0, label);
            Scroll(0, false);
        }

        public void Scroll(int start = 0, bool writing = false)
        {
            // h counts pixels used from boxMain's bottom edge, starting with a 15-pixel margin.
            int h = 15;

            int n = start;
            for (; n < chatLines.Count; n++) // scroll to bottom
            {
                LabelChat label = chatLines[n];
                if (h + label.labelMessage.Height > boxMain.Height - 5) break;

                h += (int)label.labelMessage.Height;

                label.position = new Vector2(this.boxMain.Left, this.boxMain.Bottom - h);
            }

            chatLinesIndexCurrent = start;
            chatLinesIndexLimit = n;

            // The handle appears only when some lines are hidden. Its height works out to 148 ×
            // visible / total, and its lift from the bottom to 148 × start / total. With 8 of 16
            // lines visible and start 4, it is 74 pixels tall and raised 37, and the clamp keeps
            // it inside boxMain.
            if(chatLinesIndexCurrent > 0 || chatLinesIndexLimit < chatLines.Count)
            {
                // move handle
                float _height = boxMain.Height - 2;
                float _nScale = _height / Math.Max(n - start, 1);
                float _pMax = (_nScale * chatLines.Count);
                float _nScaleReverse = _height / _pMax;
                float _hSize = _height * _nScaleReverse;
                float _nScaleLimit = _nScale * start;
                float _hFinal = _nScaleLimit * _nScaleReverse;

                this.boxScroll.Height = (int)Math.Round(_hSize, 0);
                this.boxScroll.Top = (int)MathHelper.Clamp(boxMain.Bottom - this.boxScroll.Height - _hFinal - 1, boxMain.Top + 1, boxMain.Bottom - this.boxScroll.Height - 1);
            }
            else
            {
                // Zero height hides the handle when every line fits.
                this.boxScroll.Top = 0;
                this.boxScroll.Height = 0;
            }

            // Scrolling with the wheel or re-laying out the interface must not restart the hide
            // timer, so only Write passes false.
            if (!writing)
	    		this.ToggleMessages(true);
        }

        // label chat
        class LabelChat
        {
            public Label labelName, labelMessage;
    
            Vector2 _position = Vector2.Zero;
            /// <summary>
            /// Setting position places the name 15 pixels right and 5 below it and the message
            /// directly after the name, so both move together.
            /// </summary>
            public Vector2 position
            {
                get { return _position; }
                set
                {
                    _position = value;
                    labelName.Position = new Vector2(value.X + 15, value.Y + 5);
                    labelMessage.Position = new Vector2(labelName.Right, labelName.Top);
                }   
            }
                    
            public void Draw(SpriteBatch batch)
            {
                this.labelName.Draw(batch);
                this.labelMessage.Draw(batch);
            }
        }
    }
}
