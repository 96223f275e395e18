/*
 * Update must run once per frame. It moves the current keyboard and mouse states into the previous
 * ones and takes the text gathered from the window's TextInput event. UpdateWithCamera, called
 * after Update, replaces the screen position in MouseWorldPos with one mapped through the camera.
 * Press and click queries compare the two states and are true on the release frame.
 */
using System;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Telrerex.Engine.Components
{
	/// <summary>
	/// Keyboard and mouse state of this frame and the last one. A key or button counts as pressed on the frame it is released.
	/// </summary>
	public class Input
	{
		private KeyboardState keyboardState;
		private MouseState mouseStatePrev;
		private StringBuilder typed = new StringBuilder();
		private string typedText = "";

		public KeyboardState KeyboardStatePrev { get; private set; }
		public MouseState MouseState { get; private set; }
		public bool KeyWasPressed { get; private set; }
		public bool MouseMoved { get; private set; }
		public int ScrollWheel { get; private set; }
		public Vector2 MouseWorldPos { get; private set; }

		public Input(Microsoft.Xna.Framework.Game game)
		{
			// Keeps printable characters and backspace, and drops other control characters such as
			// Enter and Tab.
			game.Window.TextInput += (sender, e) =>
			{
				if (!char.IsControl(e.Character) || e.Character == '\b')
					typed.Append(e.Character);
			};
		}

		public void Update()
		{
			KeyboardStatePrev = keyboardState;
			keyboardState = Keyboard.GetState();
			mouseStatePrev = MouseState;
			MouseState = Mouse.GetState();

			typedText = typed.ToString();
			typed.Clear();
			// Unlike KeyPressed, this is true on the frame a key goes down, or when any text was
			// typed.
			KeyWasPressed = typedText.Length > 0 || keyboardState.GetPressedKeys().Any(key => KeyboardStatePrev.IsKeyUp(key));
			MouseMoved = MouseState.Position != mouseStatePrev.Position;
			// Positive when ScrollWheelValue fell since the last frame; a change from 120 to 0
			// gives 120.
			ScrollWheel = mouseStatePrev.ScrollWheelValue - MouseState.ScrollWheelValue;
			MouseWorldPos = MouseScreenPos;
		}

		public void UpdateWithCamera(Camera camera)
		{
			// Inverting the camera's matrix maps screen pixels back to the world, including
			// rotation, zoom and the shake offset.
			MouseWorldPos = Vector2.Transform(MouseScreenPos, Matrix.Invert(camera.Matrix));
		}

		/// <summary>
		/// The characters typed this frame ('\b' for backspace); reading empties it.
		/// </summary>
		public string TypedText
		{
			get
			{
				// Clearing on read means a second read in the same frame returns "".
				string text = typedText;
				typedText = "";
				return text;
			}
		}

		public bool KeyPressed(params Keys[] keys)
		{
			return keys.Any(key => KeyboardStatePrev.IsKeyDown(key) && keyboardState.IsKeyUp(key));
		}

		public bool KeyDown(params Keys[] keys)
		{
			return keys.Any(key => keyboardState.IsKeyDown(key));
		}

		public bool Cancelled(Keys key)
		{
			return KeyPressed(key);
		}

		public Vector2 MouseScreenPos { get { return new Vector2(MouseState.X, MouseState.Y); } }
		public Rectangle MouseScreenRect { get { return new Rectangle(MouseState.X, MouseState.Y, 1, 1); } }

		public bool LeftClicked { get { return mouseStatePrev.LeftButton == ButtonState.Pressed && MouseState.LeftButton == ButtonState.Released; } }
		public bool RightClicked { get { return mouseStatePrev.RightButton == ButtonState.Pressed && MouseState.RightButton == ButtonState.Released; } }

		public bool Clicked(Rectangle rectangle)
		{
			return LeftClicked && Hovered(rectangle);
		}

		public bool Hovered(Rectangle rectangle)
		{
			return rectangle.Contains(MouseState.X, MouseState.Y);
		}
	}
}
