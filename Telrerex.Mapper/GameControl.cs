/*
 * Hosts the map editor's XNA drawing surface inside a WinForms control, and creates, loads, saves
 * and redraws a World shown through a Camera. Initialize loads fonts, effects and GUI textures
 * first; both InitializeWorld overloads depend on them and end in InitializeRest, which centres
 * the camera and raises OnWorldLoad. Wall and hull grids hold one tile-sized Rectangle per
 * occupied cell. ReturnFinalRectangles merges a grid into fewer rectangles, both for SaveWorld's
 * XML output and for the shadow hulls that UpdateHulls hands to Krypton. Update and
 * UpdateResolution keep the visible chunk range and the tile bounds in step with the camera.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Telrerex.Engine.Components;
using Telrerex.Engine;
using System.Xml;
using Krypton;

using Telrerex.Engine.Variables;

namespace Telrerex.Mapper
{
    public class GameControl : WinFormsGraphicsDevice.GraphicsDeviceControl
    {
        public ContentManager content;
        public SpriteBatch batch;

        /// <summary>
        /// Null until one of the InitializeWorld overloads runs, which is why OnResize checks
        /// loaded before touching it.
        /// </summary>
        public World world;
        
        public Camera camera;

        public SpriteFont fontConsolas;

        public Effect lightEffect;

        /// <summary>
        /// textureMissing is generated rather than loaded and is passed to the texture set's
        /// LoadContent, so it must exist before any world is initialized.
        /// </summary>
        public Texture2D textureMissing, textureBlank, textureGrid, textureEntitySection, textureEntityLight, textureEntitySpawn, textureEntityStation, textureEntityCapture, textureEntityFlag, textureEntityBase;

        /// <summary>
        /// Set to (8, 8) in Initialize; not used elsewhere in this class.
        /// </summary>
        public Vector2 entityOriginPoint;

        public event EventHandler OnInitialize;
        public event EventHandler OnWorldLoad;
        public event EventHandler OnDraw;

        /// <summary>
        /// loaded is true only after InitializeRest and goes false when a load fails;
        /// hullsNeedUpdate is cleared by UpdateHulls and set again by InitializeRest, so code that
        /// reads it can rebuild hulls later.
        /// </summary>
        public bool loaded, hullsNeedUpdate;

        /// <summary>
        /// Visible tile range, rebuilt in Update by multiplying the world's visible chunk bounds by
        /// world.chunkTiles.
        /// </summary>
        public int minTileX, minTileY, maxTileX, maxTileY;

        //Initializes an empty world
        public bool InitializeWorld(string name, string set, int length, byte layers, GameMode mode, string author)
        {
            world = new World();
            // Creating the world needs lightEffect and batch from Initialize, so this overload
            // must not run before the control has initialized.
            world.Initialize(Program.path, name, set, length, layers, mode, author);

            // On a bad texture set the method returns before Krypton, chunks or grids are set up,
            // leaving world assigned but unusable and loaded false.
            if (world.set.error)
            {
                Console.WriteLine("The texture set \"" + set + "\" is missing or corrupt");
                loaded = false;
                return false;
            }

            world.InitializeKrypton(this.GraphicsDevice, this.lightEffect);
            world.set.LoadContent(this.GraphicsDevice, textureMissing);
            world.PrerenderChunks(GraphicsDevice, batch);

            // Empty cells hold default(Rectangle), which equals Rectangle.Empty;
            // ReturnFinalRectangles treats those as unfilled.
            world.walls = new Rectangle[length, length];
            world.hulls = new Rectangle[length, length];

            InitializeRest();

            return true;
        }

        //Initializes a world from an xml file
        public bool InitializeWorld(string path, out Exception error)
        {
            // Any exception from parsing or set-up is caught, logged and handed back through
            // error, with false as the result.
            try
            {
                world = new World();
                world.Initialize(path);

                world.InitializeKrypton(this.GraphicsDevice, this.lightEffect);
                world.set.LoadContent(this.GraphicsDevice, textureMissing);
                // Tiles and entities are read after the texture set's content is loaded and before
                // PrerenderChunks, so the pre-rendered chunks show the loaded tiles.
                world.XmlLoadTiles();
                world.XmlLoadEntities(true);
                world.PrerenderChunks(this.GraphicsDevice, this.batch);

                world.walls = new Rectangle[world.length, world.length];
                world.hulls = new Rectangle[world.length, world.length];

                HashSet<Rectangle> walls = world.XmlLoadBlockers("walls");
                HashSet<Rectangle> hulls = world.XmlLoadBlockers("hulls");

                // Each saved wall rectangle is expanded back into one grid cell per covered tile;
                // integer division drops any partial tile. A wall at X = 2*TILE_SIZE and
                // 3*TILE_SIZE wide fills columns 2, 3 and 4 of its rows.
                foreach (Rectangle wall in walls)
                {
                    for (int x = 0; x < wall.Width / World.TILE_SIZE; x++)
                    {
                        for (int y = 0; y < wall.Height / World.TILE_SIZE; y++)
                        {
                            int posX = (wall.X / World.TILE_SIZE) + x;
                            int posY = (wall.Y / World.TILE_SIZE) + y;

                            // Cells outside the world's length by length grid are skipped rather
                            // than throwing.
                            if (posX > -1 && posY > -1 && posX < world.length && posY < world.length)
                            {
                                world.walls[posX, posY] = new Rectangle(posX * World.TILE_SIZE, posY * World.TILE_SIZE, World.TILE_SIZE, World.TILE_SIZE);
                            }
                        }
                    }
                }

                // Same per-tile expansion as for walls, filling the hull grid.
                foreach (Rectangle hull in hulls)
                {
                    for (int x = 0; x < hull.Width / World.TILE_SIZE; x++)
                    {
                        for (int y = 0; y < hull.Height / World.TILE_SIZE; y++)
                        {
                            int posX = (hull.X / World.TILE_SIZE) + x;
                            int posY = (hull.Y / World.TILE_SIZE) + y;

                            if (posX > -1 && posY > -1 && posX < world.length && posY < world.length)
                            {
                                world.hulls[posX, posY] = new Rectangle(posX * World.TILE_SIZE, posY * World.TILE_SIZE, World.TILE_SIZE, World.TILE_SIZE);
                            }
                        }
                    }
                }

                // Lights from the loaded entities are registered with Krypton, then UpdateHulls
                // builds shadow hulls from the hull grid just filled.
                world.krypton.LightsDynamic.AddRange(world.ReturnLights());
                UpdateHulls();

                InitializeRest();

                error = null;
                return true;
            }
            catch (Exception fail)
            {
                Console.WriteLine(fail);
                loaded = false;
                error = fail;

                return false;
            }
        }

        /// <summary>
        /// Shared tail of both loaders: chunk bounds must be computed for the current size and zoom
        /// before Update can use them, and the camera starts at the world's centre (size / 2 on
        /// both axes).
        /// </summary>
        void InitializeRest()
        {
            world.CalculateChunkBounds(Width, Height, camera.Zoom);
            Update(new Vector2(world.size, world.size) / 2);
            world.Update(camera.Position);
            loaded = true;
            hullsNeedUpdate = true;

            // OnWorldLoad is raised only after loaded is true, so handlers see a fully set-up
            // world.
            if (OnWorldLoad != null)
                OnWorldLoad(null, null);
        }

        /// <summary>
        /// Builds the whole XML tree in memory, then writes it to path, optionally replacing the
        /// file's text with its AES-encrypted form. Errors while building the tree are not caught;
        /// write errors are logged and return false.
        /// </summary>
        public bool SaveWorld(string path, bool encrypt = false)
        {
            XmlDocument doc = new XmlDocument();

            XmlElement nWorld = doc.CreateElement("world");
            doc.PreserveWhitespace = true;

            XmlElement nName = doc.CreateElement("name");
            XmlElement nSet = doc.CreateElement("set");
            XmlElement nLength = doc.CreateElement("length");
            XmlElement nLayers = doc.CreateElement("layers");
            XmlElement nMode = doc.CreateElement("mode");
            XmlElement nAmbient = doc.CreateElement("ambient");
            XmlElement nAuthor = doc.CreateElement("author");
            XmlElement nScript = doc.CreateElement("script");

            XmlElement nAmbientR = doc.CreateElement("r");
            XmlElement nAmbientG = doc.CreateElement("g");
            XmlElement nAmbientB = doc.CreateElement("b");
            XmlElement nAmbientA = doc.CreateElement("a");

            nName.InnerText = world.name;
            nSet.InnerText = world.set.name;
            nAuthor.InnerText = world.author;
            nLength.InnerText = world.length.ToString(Constants.NumberCulture);
            nLayers.InnerText = world.layers.ToString(Constants.NumberCulture);
            // The mode enum is stored as its byte value.
            nMode.InnerText = ((byte)world.mode).ToString(Constants.NumberCulture);

            // Numbers are formatted with Constants.NumberCulture rather than the machine's current
            // culture.
            nAmbientR.InnerText = world.ambient.R.ToString(Constants.NumberCulture);
            nAmbientG.InnerText = world.ambient.G.ToString(Constants.NumberCulture);
            nAmbientB.InnerText = world.ambient.B.ToString(Constants.NumberCulture);
            nAmbientA.InnerText = world.ambient.A.ToString(Constants.NumberCulture);

            nAmbient.AppendChild(nAmbientR);
            nAmbient.AppendChild(nAmbientG);
            nAmbient.AppendChild(nAmbientB);
            nAmbient.AppendChild(nAmbientA);

            nWorld.AppendChild(nName);
            nWorld.AppendChild(nSet);
            nWorld.AppendChild(nLength);
            nWorld.AppendChild(nLayers);
            nWorld.AppendChild(nMode);
            nWorld.AppendChild(nAmbient);
            nWorld.AppendChild(nAuthor);
            
            XmlElement nTiles = doc.CreateElement("tiles");

            // One layer element per tile layer, in layer order 0 to layers - 1.
            for (byte b = 0; b < world.layers; b++)
            {
                nTiles.AppendChild(SaveXmlTileLayer(doc, b));
            }

            nWorld.AppendChild(nTiles);

            XmlElement nWalls = doc.CreateElement("walls");

            // Walls and hulls are saved as merged rectangles from ReturnFinalRectangles, in
            // grid-cell units, not one element per cell.
            foreach (Rectangle rect in ReturnFinalRectangles(world.walls))
            {
                nWalls.AppendChild(SaveXmlRectangle(doc, rect, "w"));
            }

            nWorld.AppendChild(nWalls);

            XmlElement nHulls = doc.CreateElement("hulls");

            foreach (Rectangle rect in ReturnFinalRectangles(world.hulls))
            {
                nHulls.AppendChild(SaveXmlRectangle(doc, rect, "h"));
            }

            nWorld.AppendChild(nHulls);

            XmlElement nEntities = doc.CreateElement("entities");
 
            foreach (IEntity entity in world.entities)
            {
                nEntities.AppendChild(entity.Export(doc));
            }

            nWorld.AppendChild(nEntities);

            nScript.InnerText = world.script.ToString();
            nWorld.AppendChild(nScript);
            
            try
            {
                // world.path is updated before the write, so it changes even if the write then
                // fails.
                world.path = path;

                // FileMode.OpenOrCreate does not truncate an existing file, so it is emptied
                // first; otherwise a shorter document would leave old bytes at its end.
                File.WriteAllText(path, "");

                using (var fileStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    using (XmlTextWriter writer = new XmlTextWriter(fileStream, Encoding.Default))
                    {
                        // The root element is attached only here, just before writing, so doc
                        // holds no root until this point.
                        doc.AppendChild(nWorld);
                        doc.WriteTo(writer);
                    }
                }

                if (encrypt)
                {
                    // The plain XML is read back one line at a time and rejoined with WriteLine,
                    // which ends every line, the last one included, with a newline. That text is
                    // encrypted and replaces the file's contents.
                    using (StringWriter output = new StringWriter())
                    {
                        using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
                        {
                            using (StreamReader reader = new StreamReader(fileStream))
                            {
                                while (!reader.EndOfStream)
                                {
                                    output.WriteLine(reader.ReadLine());
                                }
                            }
                        }

                        File.WriteAllText(path, "");

                        using (var fileStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            using (StreamWriter writer = new StreamWriter(fileStream))
                            {
                                writer.Write(Crypto.EncryptStringAES(output.GetStringBuilder().ToString(), "MAP_ENCRYPTION_KEY"));
                            }
                        }
                    }
                }
            }
            catch(Exception fail)
            {
                Console.WriteLine(fail);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes one layer as rows in y order, each holding one t element per x column with tx
        /// (texture) and id (index) attributes, so a layer holds length by length tiles.
        /// </summary>
        XmlElement SaveXmlTileLayer(XmlDocument doc, byte layer)
        {
            XmlElement nLayer = doc.CreateElement("layer");
            WorldTile[,] tiles;

            tiles = world.ReturnTiles(layer);

            for (int y = 0; y < world.length; y++)
            {
                XmlElement nRow = doc.CreateElement("row");

                for (int x = 0; x < world.length; x++)
                {
                    WorldTile tile = tiles[x, y];

                    XmlElement nTile = doc.CreateElement("t");
                    XmlAttribute nTexture = doc.CreateAttribute("tx");
                    XmlAttribute nIndex = doc.CreateAttribute("id");

                    nTexture.Value = tile.texture.ToString(Constants.NumberCulture);
                    nIndex.Value = tile.index.ToString(Constants.NumberCulture);

                    nTile.Attributes.Append(nTexture);
                    nTile.Attributes.Append(nIndex);
                    nRow.AppendChild(nTile);
                }

                nLayer.AppendChild(nRow);
            }

            return nLayer;
        }

        /// <summary>
        /// Writes a rectangle as an element named by node with x, y, w and h attributes.
        /// </summary>
        XmlElement SaveXmlRectangle(XmlDocument doc, Rectangle rect, string node)
        {
            XmlElement nRect = doc.CreateElement(node);
            XmlAttribute rX = doc.CreateAttribute("x");
            XmlAttribute rY = doc.CreateAttribute("y");
            XmlAttribute rW = doc.CreateAttribute("w");
            XmlAttribute rH = doc.CreateAttribute("h");

            rX.InnerText = rect.X.ToString(Constants.NumberCulture);
            rY.InnerText = rect.Y.ToString(Constants.NumberCulture);
            rW.InnerText = rect.Width.ToString(Constants.NumberCulture);
            rH.InnerText = rect.Height.ToString(Constants.NumberCulture);

            nRect.Attributes.Append(rX);
            nRect.Attributes.Append(rY);
            nRect.Attributes.Append(rW);
            nRect.Attributes.Append(rH);

            return nRect;
        }
        
        //Updates position of camera and world
        public void Update(Vector2 position)
        {
            camera.Position = position;
            world.Update(position);

            minTileX = world.minChunkX * world.chunkTiles;
            minTileY = world.minChunkY * world.chunkTiles;
            maxTileX = world.maxChunkX * world.chunkTiles;
            maxTileY = world.maxChunkY * world.chunkTiles;
        }


        /// <summary>
        /// Called on resize: recomputes which chunks fit the new size at the current zoom, then
        /// refreshes the view without moving the camera.
        /// </summary>
        public void UpdateResolution()
        {
            world.CalculateChunkBounds(Width, Height, camera.Zoom);
            Update(camera.Position);
        }

        /// <summary>
        /// Rebuilds all shadow hulls from the hull grid. Old hulls are cleared, the merged hull
        /// rectangles are scaled to pixels, and each one is added to every chunk it overlaps before
        /// shadow hulls are created and passed to Krypton.
        /// </summary>
        public void UpdateHulls()
        {
            hullsNeedUpdate = false;
            world.ClearShadowHulls();

            // The HashSet drops duplicate rectangles before they are given to chunks.
            foreach (Rectangle hull in new HashSet<Rectangle>(ReturnFinalRectanglesMagnified(world.hulls) ))
            {
                foreach (WorldChunk chunk in world.ReturnChunks(hull))
                {
                    chunk.rectHulls.Add(hull);
                }
            }

            List<ShadowHull> shadows = world.CreateShadowHulls(world.ReturnRectHulls());
            
            world.krypton.Hulls.AddRange(shadows);
        }

        /// <summary>
        /// Merges the filled cells of the grid into rectangles, joining horizontal runs and stacking runs of equal width. This is quite an intensive function.
        /// </summary>
        public List<Rectangle> ReturnFinalRectangles(Rectangle[,] rects)
        {
            // heightTracking stores, for each cell of each run placed so far, a 1-based index into
            // finals; 0 (the array default) means no rectangle there.
            int[,] heightTracking = new int[world.length, world.length];
            List<Rectangle> finals = new List<Rectangle>();

            for (int y = 0; y < world.length; y++)
            {
                Rectangle wip = Rectangle.Empty;
                int wipDistance = -1;

                // x runs one past the last column so a run touching the right edge is still closed
                // and stored.
                for (int x = 0; x <= world.length; x++)
                {
                    // An empty cell or the row's end closes the current run (wip), if there is
                    // one.
                    if (x == world.length || rects[x, y] == Rectangle.Empty)
                    {
                        if (wip != Rectangle.Empty)
                        {
                            int idealIndex = finals.Count + 1;

                            // The run can extend the rectangle found above its first cell only if
                            // that rectangle has the same X and Width. Example: row 0 cells 2 to 4
                            // give (2,0,3,1) at index 1; the same cells in row 1 raise its Height
                            // to 2, while cells 2 to 5 in row 1 start a new rectangle.
                            if (y > 0 && heightTracking[wip.X, y - 1] > 0)
                            {
                                int index = heightTracking[wip.X, y - 1];
                                Rectangle rect = finals[index - 1];

                                if (wip.Width == rect.Width && wip.X == rect.X)
                                {
                                    rect.Height++;
                                    finals[index - 1] = rect;
                                    idealIndex = index;
                                }
                            }

                            // If no rectangle was extended, idealIndex is still Count + 1, which
                            // becomes the new run's 1-based index once it is added.
                            if (idealIndex == finals.Count + 1)
                                finals.Add(wip);

                            for (int i = wip.X; i < wip.X + wip.Width; i++)
                            {
                                // The run's cells in this row record the index so the next row can
                                // join onto it.
                                heightTracking[i, y] = idealIndex;
                            }
                        }

                        wipDistance = -1;
                        wip = Rectangle.Empty;
                        continue;
                    }

                    // wipDistance is -1 when no run is open; the first filled cell starts a 1x1
                    // run and each following filled cell widens it by one.
                    if (wipDistance == -1)
                    {
                        wip = new Rectangle(x, y, 1, 1);
                    }
                    else
                    {
                        wip.Width++;
                    }

                    wipDistance++;
                }
            }

            return finals;
        }

        /// <summary>
        /// Same merge as ReturnFinalRectangles, with each rectangle scaled from grid cells to
        /// pixels by TILE_SIZE.
        /// </summary>
        public List<Rectangle> ReturnFinalRectanglesMagnified(Rectangle[,] rects)
        {
            List<Rectangle> rectangles = ReturnFinalRectangles(rects);
            List<Rectangle> bigger = new List<Rectangle>();

            foreach (Rectangle rect in rectangles)
            {
                Rectangle newRect = new Rectangle(rect.X * World.TILE_SIZE, rect.Y * World.TILE_SIZE, rect.Width * World.TILE_SIZE, rect.Height * World.TILE_SIZE);
                bigger.Add(newRect);
            }

            return bigger;
        }

        /// <summary>
        /// Each AddEntity method creates its entity at the current camera position, so new entities
        /// appear at the centre of the view.
        /// </summary>
        public IEntity AddEntitySection()
        {
            return world.NewEntitySection(camera.Position);
        }

        public IEntity AddEntityLight()
        {
            return world.NewEntityLight(camera.Position, world.textureLight);
        }

        public IEntity AddEntitySpawn()
        {
            return world.NewEntitySpawn(camera.Position, world.mode);
        }

        public IEntity AddEntityStation()
        {
            return world.NewEntityStation(camera.Position);
        }

        public IEntity AddEntityCapture()
        {
            return world.NewEntityCapture(camera.Position);
        }

        public IEntity AddEntityReactor()
        {
            return world.NewEntityReactor(camera.Position);
        }

        public IEntity AddEntityFlag()
        {
            return world.NewEntityFlag(camera.Position);
        }

        /// <summary>
        /// Invalidate asks WinForms to repaint, so hooking this to an idle event keeps the control
        /// redrawing.
        /// </summary>
        public void ControlIdle(object sender, EventArgs e)
        {
            Invalidate();
        }

        /// <summary>
        /// Runs once the graphics device exists. Fonts, the light effect and the GUI textures are
        /// loaded here, before any world can be initialized.
        /// </summary>
        protected override void Initialize()
        {
            content = new ContentManager(Services, "Content");
            batch = new SpriteBatch(GraphicsDevice);

            camera = new Camera(GraphicsDevice);
            camera.Zoom = 1.0f;

            fontConsolas = content.Load<SpriteFont>("Fonts/Consolas");

            lightEffect = content.Load<Effect>("Effects/LightEffect");

            textureMissing = World.GenerateMissingTexture(GraphicsDevice);
            textureBlank = World.GenerateBlankTexture(GraphicsDevice);

            textureGrid = content.Load<Texture2D>("GUI/Grid");
            textureEntitySection = content.Load<Texture2D>("GUI/EntitySection");
            textureEntityLight = content.Load<Texture2D>("GUI/EntityLight");
            textureEntitySpawn = content.Load<Texture2D>("GUI/EntitySpawn");
            textureEntityStation = content.Load<Texture2D>("GUI/EntityStation");
            textureEntityCapture = content.Load<Texture2D>("GUI/EntityCapture");
            textureEntityFlag = content.Load<Texture2D>("GUI/EntityFlag");
            textureEntityBase = content.Load<Texture2D>("GUI/EntityBase");

            entityOriginPoint = new Vector2(8f, 8f);
            // Shares the generated blank texture with Polygons.
            Polygons.textureBlank = textureBlank;

            // Raised last, so handlers can use every resource loaded above.
            if (OnInitialize != null)
                OnInitialize(this, null);
        }

        /// <summary>
        /// All drawing is delegated to OnDraw handlers; with none attached, nothing is drawn.
        /// </summary>
        protected override void Draw()
        {
            if (OnDraw != null)
                OnDraw(this, null);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // Before a world is loaded there are no chunk bounds to recompute, so a resize only
            // goes to the base class.
            if (!loaded)
                return;
            
            UpdateResolution();
            Invalidate();
        }
    }
}
