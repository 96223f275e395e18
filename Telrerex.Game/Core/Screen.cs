using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

using Telrerex.Engine.Interface;

namespace Telrerex.Game.Core
{
    /// <summary>
    /// This is the base for game screens. Subclasses override the load, update and draw hooks, and
    /// the base versions only track loaded.
    /// </summary>
    public class Screen
    {
        #region Properties

        private bool loaded = false;

        private List<string> commands = new List<string>();

        public ScreenState State;

        public bool CanFocus = false;
        public bool CanUpdate = true;
        public bool CanDraw = true;
        
        // These variables are NOT bad variables persay, but it's better to 
        // explicitly define what a Screen cannot do as opposed to using the
        // CanXYZ property above. These cases are so extremely rare that 
        // I'm just going to leave this up to you.
        
        public bool AllowsFocusThrough = false;
        public bool CanPreDraw = false;

        public Manager Manager
        {
            get;
            set;
        }

        public ScreenGroup Group
        {
            get;
            set;
        }

        public bool Loaded ///!< Whether or not the screen is fully loaded and functioning
        {
            get
            {
                return loaded;
            }
        }
        
        public bool Updating ///!< Whether or not the screen is able to be updated and is trying to update (regardless of input)
        {
            get
            {
                // Updating is true for both Active and Invisible, while Showing needs Active. A
                // screen hidden with Hide(true) keeps updating but is not drawn.
                return CanUpdate && !( State == ScreenState.Inactive );
            }
        }

        public bool Showing ///!< Whether or not the screen is able to be drawn and is visible
        {
            get
            {
                return CanDraw && ( State == ScreenState.Active );
            }
        }

        #endregion

        #region Methods: Initialization

        public virtual void LoadContent()
        {
            loaded = true;
        }

        public virtual void ReloadContent()
        {

        }

        /// <summary>
        /// Unloading also removes the console functions registered through AddConsoleFunction.
        /// ExitContent does not.
        /// </summary>
        public virtual void UnloadContent()
        {
            loaded = false;
            RemoveConsoleFunctions();
        }

        public virtual void ExitContent()
        {
            loaded = false;
        }

        #endregion

        #region Methods: Updating

        public virtual void Update(GameTime gameTime)
        {

        }

        public virtual void UpdateInput(GameTime gameTime)
        {

        }

        public virtual void PostUpdate(GameTime gameTime)
        {

        }

        #endregion

        #region Methods: Prerendering/Drawing

        public virtual void PreDraw(GameTime gameTime)
        {

        }

        public virtual void Draw(GameTime gameTime)
        {

        }

        #endregion

        #region Methods: General Use

        public void Show()
        {
            State = ScreenState.Active;
            // ReloadContent runs on every Show, even when the screen is already active.
            ReloadContent();
        }

        public void Hide(bool invisible = false)
        {
            State = invisible ? ScreenState.Invisible : ScreenState.Inactive;
        }
        
        /// <summary>
        /// Adds a function to the screen object to be removed when the screen unloads
        /// </summary>
        /// <param name="function">The console function key to register with the screen</param>
        public void AddConsoleFunction(string function) {
            // Duplicates are kept. Each one is removed separately.
            commands.Add( function );
        }
        
        /// <summary>
        /// Removes a function from the console that was added outside of the screen object
        /// </summary>
        /// <param name="function">The console function key to remove from the screen</param>
        public void RemoveConsoleFunction(string function) {
            // This only takes the first matching key out of this screen's list. The console itself
            // is not touched.
            commands.Remove( function );
        }
        
        /// <summary>
        /// Removes all registered functions from the console
        /// </summary>
        public void RemoveConsoleFunctions() {
            // Nothing in this loop shrinks commands. It only ends if RemoveFunction takes
            // commands[0] out of this list, as RemoveConsoleFunction does.
            while ( commands.Count > 0 ) {
                Manager.Console.RemoveFunction( this, commands[ 0 ] );
            }
        }

        #endregion
    }
}
