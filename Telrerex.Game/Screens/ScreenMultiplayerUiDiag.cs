/*
 * Draws a diagnostic overlay of received network traffic: a scrolling bar graph of bytes per time
 * slice for three channels (world, stats, voip), with text rows for fps, ping and each channel's
 * last, max, average and rate. Other code reports traffic through UpdateWorldGraph,
 * UpdateStatsGraph and UpdateVoipGraph. Each of these adds bytes to the newest slice at index 0 of
 * timeFrames and recomputes that channel's max and average. Update opens a new slice once the STEP
 * countdown runs out, trims the list to GRAPH_PLOTS, and once per second of game time turns the
 * per-channel call counters into rate values. LoadContent must run first, because it creates the
 * slice list and the PrimitiveBatch that DrawScreen uses.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Telrerex.Engine;
using Telrerex.Engine.Components;
using Telrerex.Engine.Interface;

namespace Telrerex.Game.Screens
{
    class ScreenMultiplayerUiDiag : ScreenMultiplayerUiBase
    {
        /// <summary>
        /// Length of one graph slice, counted down by Globals.Delta in Update. Its value is 1/60.
        /// </summary>
        private const float STEP = 0.016666668f;
        /// <summary>
        /// Scales voip bar heights down tenfold, so 500 voip bytes draw a 50-pixel bar. World and
        /// stats bars are drawn at one pixel per byte.
        /// </summary>
        private const float GRAPH_PLOT_VOIP_FACTOR = 0.1f;
        /// <summary>
        /// Maximum number of slices kept. At two pixels per slice the graph spans 300 pixels, from
        /// GRAPH_DRAW_RIGHT leftward to 102.
        /// </summary>
        private const int GRAPH_PLOTS = 150;
        private const int GRAPH_PLOTS_2 = 300;
        /// <summary>
        /// Left end of the white baseline and the x of the first text column.
        /// </summary>
        private const int GRAPH_DRAW_X = 100;
        /// <summary>
        /// Distance of the graph baseline above the bottom of the screen, applied in
        /// ReloadInterface.
        /// </summary>
        private const int GRAPH_DRAW_Y = 100;
        private const int GRAPH_DRAW_RIGHT = 400;

        /// <summary>
        /// Baseline y in screen pixels. Bars grow upward from it, and the text rows sit 10 to 40
        /// pixels below it.
        /// </summary>
        private int posY;

        private Color colorWorld = Color.IndianRed * 0.7f;
        private Color colorStats = Color.LightBlue * 0.7f;
        private Color colorVoip = Color.Green * 0.7f;
        
        /// <summary>
        /// Game time gathered toward the next one-second rate sample. Only whole seconds are
        /// subtracted, so the remainder carries over.
        /// </summary>
        private TimeSpan timeElapsed = TimeSpan.Zero;

        private PrimitiveBatch primitiveBatch;
        /// <summary>
        /// Slices in newest-first order: index 0 is the slice currently collecting bytes, and it is
        /// drawn rightmost.
        /// </summary>
        private List<TimeFrame> timeFrames;

        /// <summary>
        /// Per channel, the largest slice and the mean of the nonzero slices over the kept history,
        /// rebuilt on every report call.
        /// </summary>
        private int maxBytesWorld;
        private int maxBytesStats;
        private int maxBytesVoip;
        private int avgBytesWorld;
        private int avgBytesStats;
        private int avgBytesVoip;
        /// <summary>
        /// Byte total of the current slice at the last report, not the size of the latest single
        /// packet.
        /// </summary>
        private int lastBytesWorld;
        private int lastBytesStats;
        private int lastBytesVoip;
        /// <summary>
        /// Report calls counted in the last completed second, copied from the receivedPackets
        /// counters in Update.
        /// </summary>
        private int rateBytesWorld;
        private int rateBytesStats;
        private int rateBytesVoip;
        /// <summary>
        /// Report calls since the last one-second sample. They are stored as byte, so the range is
        /// 0 to 255.
        /// </summary>
        private byte receivedPacketsWorld;
        private byte receivedPacketsStats;
        private byte receivedPacketsVoip;
        /// <summary>
        /// Time left in the current slice. It starts at 0, so the first Update that sees a positive
        /// delta while showing opens a new slice.
        /// </summary>
        private float timeLeftForUpdate;

        public ScreenMultiplayerUiDiag(ScreenMultiplayer screenDefault)
        {
            this.screenDefault = screenDefault;
        }

        public override void LoadContent()
        {
            AddVisibilityCommand("draw.screen.diag");
            timeFrames = new List<TimeFrame>();
            // The list starts with one slice so the report methods can always write to index 0.
            timeFrames.Insert(0, new TimeFrame());

            ReloadInterface();

            base.LoadContent();
        }

        public override void ReloadInterface()
        {
            primitiveBatch = new PrimitiveBatch(Manager.GraphicsDevice);
            // Recomputed on reload so the graph follows a changed screen height.
            posY = Manager.Configuration.screenHeight - GRAPH_DRAW_Y;
        }

        public override void Update(GameTime gameTime)
        {
            // The countdown runs even while hidden, but new slices are added only while Showing.
            timeLeftForUpdate -= Globals.Delta;
            timeElapsed += gameTime.ElapsedGameTime;

            if (timeLeftForUpdate < 0 && Showing)
            {
                // Reset to a full STEP rather than adding to it, so at most one slice opens per
                // Update and any overshoot is dropped.
                timeLeftForUpdate = STEP;
                timeFrames.Insert(0, new TimeFrame());
                // The oldest slices fall off the end, so the list holds at most 150 entries after
                // this.
                if (timeFrames.Count > GRAPH_PLOTS)
                { timeFrames.RemoveRange(GRAPH_PLOTS, timeFrames.Count - GRAPH_PLOTS); }
            }

            // Runs whether or not the overlay is showing. The counters grow only while it is,
            // because the report methods return early otherwise.
            if (timeElapsed >= TimeSpan.FromSeconds(1))
            {
                timeElapsed -= TimeSpan.FromSeconds(1);
                rateBytesWorld = receivedPacketsWorld;
                rateBytesStats = receivedPacketsStats;
                rateBytesVoip = receivedPacketsVoip;
                receivedPacketsWorld = 0;
                receivedPacketsStats = 0;
                receivedPacketsVoip = 0;
            }
        }

        public void UpdateWorldGraph(int bytes)
        {
            // Traffic reported while hidden is discarded, so the figures reflect only the time the
            // overlay is on.
            if (!Showing) return;
            timeFrames[0].bytesWorld += bytes;
            lastBytesWorld = timeFrames[0].bytesWorld;

            // Empty slices are left out of the average. Slices of 300, 0 and 100 bytes give max
            // 300 and avg 400/2 = 200. If every slice is zero, the divisor falls back to 1 and avg
            // is 0.
            maxBytesWorld = 0;
            avgBytesWorld = 0;
            int count = 0;
            foreach (TimeFrame tf in timeFrames)
            {
                if (tf.bytesWorld > maxBytesWorld) maxBytesWorld = tf.bytesWorld;
                if (tf.bytesWorld > 0)
                {
                    avgBytesWorld += tf.bytesWorld;
                    count++;
                }
            }
            avgBytesWorld = avgBytesWorld / ((count < 1) ? 1 : count);
            // Counts calls, not bytes, so the rate shows reports per second.
            receivedPacketsWorld++;
        }

        public void UpdateStatsGraph(int bytes)
        {
            // Same steps as UpdateWorldGraph, on the stats field of each slice.
            if (!Showing) return;
            timeFrames[0].bytesStats += bytes;
            lastBytesStats = timeFrames[0].bytesStats;

            maxBytesStats = 0;
            avgBytesStats = 0;
            int count = 0;
            foreach (TimeFrame tf in timeFrames)
            {
                if (tf.bytesStats > maxBytesStats) maxBytesStats = tf.bytesStats;
                if (tf.bytesStats > 0)
                {
                    avgBytesStats += tf.bytesStats;
                    count++;
                }
            }
            avgBytesStats = avgBytesStats / ((count < 1) ? 1 : count);
            receivedPacketsStats++;
        }

        public void UpdateVoipGraph(int bytes)
        {
            // Same steps as UpdateWorldGraph, on the voip field of each slice.
            if (!Showing) return;
            timeFrames[0].bytesVoip += bytes;
            lastBytesVoip = timeFrames[0].bytesVoip;

            maxBytesVoip = 0;
            avgBytesVoip = 0;
            int count = 0;
            foreach (TimeFrame tf in timeFrames)
            {
                if (tf.bytesVoip > maxBytesVoip) maxBytesVoip = tf.bytesVoip;
                if (tf.bytesVoip > 0)
                {
                    avgBytesVoip += tf.bytesVoip;
                    count++;
                }
            }
            avgBytesVoip = avgBytesVoip / ((count < 1) ? 1 : count);
            receivedPacketsVoip++;
        }

        public override void DrawScreen(GameTime gameTime)
        {
            //Render Lines primitive
            primitiveBatch.Begin(PrimitiveType.LineList);
            // Each slice becomes one-pixel vertical line pairs at x = 400 - 2i and one pixel left
            // of it, so slice 0 sits at 400 and slice 149 at 102. The three channels share the
            // same x and overlap.
            for (int i = 0; i < timeFrames.Count; i++)
            {
                TimeFrame tf = timeFrames[i];
                int offsetx = GRAPH_DRAW_RIGHT - (i * 2);
                primitiveBatch.AddVertex(new Vector2(offsetx - 1, posY), colorWorld);
                primitiveBatch.AddVertex(new Vector2(offsetx - 1, posY - tf.bytesWorld), colorWorld);
                primitiveBatch.AddVertex(new Vector2(offsetx, posY), colorWorld);
                primitiveBatch.AddVertex(new Vector2(offsetx, posY - tf.bytesWorld), colorWorld);

                primitiveBatch.AddVertex(new Vector2(offsetx - 1, posY), colorStats);
                primitiveBatch.AddVertex(new Vector2(offsetx - 1, posY - tf.bytesStats), colorStats);
                primitiveBatch.AddVertex(new Vector2(offsetx, posY), colorStats);
                primitiveBatch.AddVertex(new Vector2(offsetx, posY - tf.bytesStats), colorStats);

                primitiveBatch.AddVertex(new Vector2(offsetx - 1, posY), colorVoip);
                primitiveBatch.AddVertex(new Vector2(offsetx - 1, posY - (tf.bytesVoip * GRAPH_PLOT_VOIP_FACTOR)), colorVoip);
                primitiveBatch.AddVertex(new Vector2(offsetx, posY), colorVoip);
                primitiveBatch.AddVertex(new Vector2(offsetx, posY - (tf.bytesVoip * GRAPH_PLOT_VOIP_FACTOR)), colorVoip);
            }
            // White baseline from x 100 to 400. Vertices go in pairs because the batch draws a
            // line list.
            primitiveBatch.AddVertex(new Vector2(GRAPH_DRAW_X, posY), Color.White);
            primitiveBatch.AddVertex(new Vector2(GRAPH_DRAW_RIGHT, posY), Color.White);
            primitiveBatch.End();

            Manager.Batch.Begin();

            // Always true after LoadContent, since the list starts with one slice and is never
            // trimmed below GRAPH_PLOTS.
            if (timeFrames.Count > 0)
            {
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("fps: {0}", Globals.Framerate), new Vector2(GRAPH_DRAW_X, posY + 10), Color.White);
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("ping: {0}ms", screenDefault.player.ping), new Vector2(GRAPH_DRAW_X + 120, posY + 10), Color.White);
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("world update: {0}b", lastBytesWorld), new Vector2(GRAPH_DRAW_X, posY + 20), colorWorld);
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("max: {0}b", maxBytesWorld), new Vector2(GRAPH_DRAW_X + 120, posY + 20), colorWorld);
                // Text columns sit at +0, +120, +180 and +240 pixels from GRAPH_DRAW_X. Rows step
                // down 10 pixels per channel.
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("avg: {0}b", avgBytesWorld), new Vector2(GRAPH_DRAW_X + 60 + 120, posY + 20), colorWorld);
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("rate: {0}p/s", rateBytesWorld), new Vector2(GRAPH_DRAW_X + 120 + 120, posY + 20), colorWorld);

                Manager.Batch.DrawString(Program.fontConsolas, string.Format("stats update: {0}b", lastBytesStats), new Vector2(GRAPH_DRAW_X, posY + 30), colorStats);
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("max: {0}b", maxBytesStats), new Vector2(GRAPH_DRAW_X + 120, posY + 30), colorStats);
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("avg: {0}b", avgBytesStats), new Vector2(GRAPH_DRAW_X + 60 + 120, posY + 30), colorStats);
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("rate: {0}p/s", rateBytesStats), new Vector2(GRAPH_DRAW_X + 120 + 120, posY + 30), colorStats);

                Manager.Batch.DrawString(Program.fontConsolas, string.Format("voip update: {0}b", lastBytesVoip), new Vector2(GRAPH_DRAW_X, posY + 40), colorVoip);
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("max: {0}b", maxBytesVoip), new Vector2(GRAPH_DRAW_X + 120, posY + 40), colorVoip);
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("avg: {0}b", avgBytesVoip), new Vector2(GRAPH_DRAW_X + 60 + 120, posY + 40), colorVoip);
                Manager.Batch.DrawString(Program.fontConsolas, string.Format("rate: {0}p/s", rateBytesVoip), new Vector2(GRAPH_DRAW_X + 120 + 120, posY + 40), colorVoip);
            }

            Manager.Batch.End();
        }

        /// <summary>
        /// One graph slice: the bytes reported per channel during one STEP.
        /// </summary>
        private class TimeFrame
        {
            public int bytesWorld;
            public int bytesStats;
            public int bytesVoip;
        }
    }
}
