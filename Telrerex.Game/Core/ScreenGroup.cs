/*
 * Groups screens as a main screen plus a stack of screens opened over it, registering each one
 * with the Manager and keeping only the top one shown. Open hides the current top and pushes the
 * new screen. CloseLast pops the top and reshows the one below it, or main once the stack is
 * empty. CloseGroup unwinds the whole stack and removes main too, but only when the group
 * registered main itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telrerex.Game.Core
{
    public class ScreenGroup
    {
        Manager manager;
        List<Screen> screens = new List<Screen>();
        Screen main;
        bool mainManage;

        public Screen MainScreen { get { return this.main; } }
        public Screen LastScreen { get { return (screens.Count == 0) ? this.main : this.screens.Last(); } }

        public ScreenGroup(Manager manager, Screen main, bool mainManage = false)
        {
            this.manager = manager;
            this.main = main;
            this.main.Group = this;

            this.mainManage = mainManage;

            if (mainManage) { this.manager.AddScreen(main, ScreenState.Active); }
        }

        public void Open(Screen screen, bool process = false, bool hide = true)
        {
            manager.AddScreen(screen, ScreenState.Active);
            screen.Group = this;

            // Must run before the Add, so LastScreen is still the previous top rather than the
            // screen being opened.
            if (hide) { this.LastScreen.Hide(process); }

            this.screens.Add(screen);
        }
        public void CloseLast(bool show = true)
        {
            if (this.screens.Count > 0)
            {
                Screen last = this.LastScreen;
                this.screens.Remove(last);
                this.manager.RemoveScreen(last);
                last = null;

                if (show) { this.LastScreen.Show(); }
            }
        }
        public void CloseGroup(bool close = true)
        {
            while (this.screens.Count > 0)
            {
                Screen s = this.screens[this.screens.Count - 1];
                this.screens.Remove(s);
                this.manager.RemoveScreen(s);
            }
            if (this.mainManage && close) { this.manager.RemoveScreen(main); this.main = null; }
        }

        public bool HasScreen(Screen screen)
        {
            return (this.main == screen || this.screens.Contains(screen));
        }
    }
}
