/*
 * Builds a new Labdata in memory from textures in the legacy game data, one wall or object at a
 * time. Each Add call records a definition in Labdata and reads the matching graphic into a
 * parallel list, so a definition and its graphic share an index. Each Add call returns the new
 * entry's 1-based number. The combat background given to the constructor is written into the top
 * four bits of the flags of every wall and object. CopyObject takes definitions and graphics from
 * an existing labdata, and both it and the public AddObject pass their objects through the private
 * AddObject, which stores each object info only once.
 */
using Ambermoon.Data;
using Ambermoon.Data.Enumerations;
using Ambermoon.Data.Legacy.Serialization;
using Ambermoon.Data.Serialization;
using static Ambermoon.Data.Tileset;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ambermoon.Mod.Assets
{
    public class LabdataBuilder
    {
        readonly ModApi api;
        readonly TileFlags combatBackgroundFlags;
        public Labdata Labdata { get; }

        public LabdataBuilder(ModApi api, uint combatBackground, uint wallHeight = 300)
        {
            this.api = api;
            // Only the low four bits of the combat background are used, both here and in Labdata.
            // Shifted to bits 28 to 31, they become the tile flags added to each wall and object;
            // for example, 0x13 keeps 3 and gives 0x30000000.
            combatBackgroundFlags = (TileFlags)((combatBackground & 0xf) << 28);

            Labdata = new Labdata
            {
                WallHeight = wallHeight,
                CombatBackground = combatBackground & 0xf,
                Flags = (ushort)(combatBackground & 0xf)
            };
        }

        /// <summary>
        /// This is evaluated on each use, so the builder can be constructed over any game data, and
        /// only texture loading throws NotSupportedException when the data is not legacy.
        /// </summary>
        ILegacyGameData GameData =>
            api.GameData as ILegacyGameData ?? throw new NotSupportedException("3D textures can only be loaded from the legacy game data.");
        /// <summary>
        /// One reader serves every texture load of this builder.
        /// </summary>
        readonly GraphicReader graphicReader = new();

        /// <summary>
        /// Looks up the named container with the prefix "2" and then "3", for example "2Wall3D.amb"
        /// before "3Wall3D.amb". It returns the first entry at the index whose size is not zero,
        /// and an entry that is missing or empty in both throws KeyNotFoundException.
        /// </summary>
        IDataReader GetTexture(string name, uint index)
        {
            foreach (string region in new[] { "2", "3" })
            {
                if (GameData.Files.TryGetValue(region + name, out var file) &&
                    file.Files.TryGetValue((int)index, out var texture) && texture.Size != 0)
                    return texture;
            }

            throw new KeyNotFoundException($"There is no texture {index} in {name}.");
        }

        Graphic ReadGraphic(IDataReader file, int width, int height, bool alpha, bool texture = true)
        {
            var graphic = new Graphic { Width = width, Height = height, IndexedGraphic = true };

            // Rewinding lets the same reader be read again, as when one overlay texture is used on
            // several walls or one object texture by several objects.
            file.Position = 0;
            // The texture flag chooses between the Texture4Bit and Palette4Bit formats; floors and
            // ceilings pass false and so get Palette4Bit.
            graphicReader.ReadGraphic(graphic, file, new GraphicInfo
            {
                Width = width,
                Height = height,
                GraphicFormat = texture ? GraphicFormat.Texture4Bit : GraphicFormat.Palette4Bit,
                PaletteOffset = 0,
                Alpha = alpha
            });

            return graphic;
        }

        public void SetFloor(byte textureIndex, byte colorIndex)
        {
            Labdata.FloorTextureIndex = textureIndex;
            Labdata.FloorColorIndex = colorIndex;
            // Index 0 keeps only the color and no graphic. Any other index reads a 64x64 image
            // without alpha straight from Floors.amb, without the "2"/"3" prefix fallback of
            // GetTexture.
            Labdata.FloorGraphic = textureIndex == 0 ? null :
                ReadGraphic(GameData.Files["Floors.amb"].Files[textureIndex], 64, 64, false, false);
        }

        public void SetCeiling(byte textureIndex, byte colorIndex)
        {
            Labdata.CeilingTextureIndex = textureIndex;
            Labdata.CeilingColorIndex = colorIndex;
            // Ceilings are read from the same Floors.amb container, in the same format as floors.
            Labdata.CeilingGraphic = textureIndex == 0 ? null : 
                ReadGraphic(GameData.Files["Floors.amb"].Files[textureIndex], 64, 64, false, false);
        }

        public uint AddWall(uint texture, TileFlags flags, AutomapType automapType, byte colorIndex,
            IEnumerable<WallOverlay>? overlays = null)
        {
            // The overlays are turned into a list once because they are enumerated twice: for the
            // stored overlay data and for drawing onto the graphic.
            var overlayList = overlays?.ToList() ?? new List<WallOverlay>();

            var wall = new Labdata.WallData
            {
                Flags = flags | combatBackgroundFlags,
                TextureIndex = texture,
                AutomapType = automapType,
                ColorIndex = colorIndex,
                Overlays = overlayList.Count == 0 ? null : overlayList.Select(o => new Labdata.OverlayData
                {
                    Blend = o.Blend,
                    TextureIndex = o.Texture,
                    PositionX = o.X,
                    PositionY = o.Y,
                    TextureWidth = o.Width,
                    TextureHeight = o.Height
                }).ToArray()
            };

            // Walls are 128x80 textures, and alpha is enabled only when the wall flags include
            // Transparency.
            var graphic = ReadGraphic(GetTexture("Wall3D.amb", texture), 128, 80,
                flags.HasFlag(TileFlags.Transparency), true);

            // Each overlay is read from Overlay3D.amb with alpha at its own size and drawn onto
            // the wall graphic at its X and Y with its blend setting, so the stored wall graphic
            // already shows its overlays.
            foreach (var overlay in overlayList)
                graphic.AddOverlay(overlay.X, overlay.Y, ReadGraphic(GetTexture("Overlay3D.amb", overlay.Texture),
                    (int)overlay.Width, (int)overlay.Height, true, true), overlay.Blend);

            Labdata.Walls.Add(wall);
            Labdata.WallGraphics.Add(graphic);

            // The count after adding is the new wall's 1-based index; for example, the first wall
            // gives 1.
            return (uint)Labdata.Walls.Count;
        }

        /// <summary>
        /// Copies an object from the given labdata to this builder.
        /// </summary>
        /// <param name="labdataIndex">Labdata index of the source object to copy.</param>
        /// <param name="objectIndex">Object index of the source object to copy.</param>
        /// <param name="flagsOverride">If specified, the given flags are added to the few flags
        /// which are preserved from the source object.</param>
        /// <returns>The object index of the new object in this labdata.</returns>
        public uint CopyObject(uint labdataIndex, uint objectIndex, TileFlags? flagsOverride = null)
        {
            var source = api.GetLabdata(labdataIndex);

            // Object indices are 1-based, so 1 through Objects.Count are valid and 0 throws.
            if (objectIndex < 1 || objectIndex > source.Objects.Count)
                throw new KeyNotFoundException($"Labdata {labdataIndex} has no object {objectIndex}.");

            var sourceObject = source.Objects[(int)objectIndex - 1];
            // Each source info is copied once, so the new flags change neither the source labdata
            // nor an earlier copy, and sub-objects that share an info share its copy.
            var copies = new Dictionary<Labdata.ObjectInfo, Labdata.ObjectInfo>();
            var subObjectsAndGraphics = sourceObject.SubObjects.Select(subObject =>
            {
                var objectInfo = subObject.Object;
                // The graphic is found by the info's position in the source ObjectInfos, which
                // runs parallel to the source ObjectGraphics.
                var graphic = source.ObjectGraphics[source.ObjectInfos.IndexOf(objectInfo)];
                if (!copies.TryGetValue(objectInfo, out var copy))
                    copies.Add(objectInfo, copy = new Labdata.ObjectInfo
                    {
                        Flags = AdjustFlags(objectInfo.Flags, flagsOverride),
                        TextureIndex = objectInfo.TextureIndex,
                        NumAnimationFrames = objectInfo.NumAnimationFrames,
                        TextureWidth = objectInfo.TextureWidth,
                        TextureHeight = objectInfo.TextureHeight,
                        MappedTextureWidth = objectInfo.MappedTextureWidth,
                        MappedTextureHeight = objectInfo.MappedTextureHeight
                    });
                return (subObject, objectInfo: copy, graphic);
            });

            // The lazy projection is enumerated twice. The second pass finds the copies of the
            // first, so each sub-object keeps the info that is added to this labdata.
            return AddObject(sourceObject.AutomapType, subObjectsAndGraphics.Select(s => new Labdata.ObjectPosition
            {
                X = s.subObject.X, Y = s.subObject.Y, Z = s.subObject.Z, Object = s.objectInfo
            }).ToList(), subObjectsAndGraphics.Select(s => s.graphic).ToList());
        }

        /// <summary>
        /// Creates an object with one sub-object from a texture in Object3D.amb. Without explicit
        /// values the mapped size is three times the texture size, so 32x48 maps to 96x144. A frame
        /// count of 0 is treated as 1.
        /// </summary>
        public uint AddObject(uint texture, uint width, uint height, TileFlags flags,
            AutomapType automapType = AutomapType.None, uint? mappedWidth = null, uint? mappedHeight = null,
            uint frames = 1, short z = 0)
        {
            var info = new Labdata.ObjectInfo
            {
                Flags = flags | combatBackgroundFlags,
                TextureIndex = texture,
                NumAnimationFrames = Math.Max(1, frames),
                TextureWidth = width,
                TextureHeight = height,
                MappedTextureWidth = mappedWidth ?? width * 3,
                MappedTextureHeight = mappedHeight ?? height * 3
            };

            var objectTexture = GetTexture("Object3D.amb", texture);
            // Several frames are read one after another from the same texture and laid out side by
            // side in one strip graphic that is frames times width pixels wide.
            var graphic = info.NumAnimationFrames == 1 ? ReadGraphic(objectTexture, (int)width, (int)height, true, true) :
                new Graphic((int)(info.NumAnimationFrames * width), (int)height);

            if (info.NumAnimationFrames > 1)
            {
                objectTexture.Position = 0;

                // The position is reset only once before the loop, so each read continues where
                // the previous frame ended. With 3 frames of width 32 the strip is 96 wide and the
                // frames land at x 0, 32 and 64.
                for (uint i = 0; i < info.NumAnimationFrames; ++i)
                {
                    var frame = new Graphic { Width = (int)width, Height = (int)height, IndexedGraphic = true };
                    graphicReader.ReadGraphic(frame, objectTexture, new GraphicInfo
                    {
                        Width = (int)width,
                        Height = (int)height,
                        GraphicFormat = GraphicFormat.Texture4Bit,
                        PaletteOffset = 0,
                        Alpha = true
                    });
                    graphic.AddOverlay(i * width, 0, frame);
                }
            }

            return AddObject(automapType, new List<Labdata.ObjectPosition>
            {
                new()
                {
                    // The single sub-object is placed at 255,255 with the requested z.
                    X = 255,
                    Y = 255,
                    Z = z,
                    Object = info
                }
            }, new List<Graphic>
            {
                graphic
            });
        }

        /// <summary>
        /// With an override, only the source bits inside the mask 0x04000019 survive before the
        /// override bits are added; without one, all source bits are kept. In both cases the top
        /// four bits are replaced by this builder's combat background, so source flags 0x50000001
        /// with background 2 give 0x20000001.
        /// </summary>
        TileFlags AdjustFlags(TileFlags flags, TileFlags? flagsOverride)
        {
            if (flagsOverride is not null)
                flags = (flags & (TileFlags)0x04000019) | flagsOverride.Value;

            return (flags & (TileFlags)0x0fffffff) |
                    combatBackgroundFlags;
        }

        /// <summary>
        /// An info is added with its graphic only when it is not already in ObjectInfos. This
        /// stores an info shared by several sub-objects, or by an earlier object, just once and
        /// keeps the info and graphic lists aligned. The graphics list must match subObjects
        /// element by element, and the return value is the new object's 1-based index.
        /// </summary>
        uint AddObject(AutomapType automapType, List<Labdata.ObjectPosition> subObjects, List<Graphic> graphics)
        {
            for (int i = 0; i < subObjects.Count; ++i)
            {
                if (!Labdata.ObjectInfos.Contains(subObjects[i].Object))
                {
                    Labdata.ObjectInfos.Add(subObjects[i].Object);
                    Labdata.ObjectGraphics.Add(graphics[i]);
                }
            }

            Labdata.Objects.Add(new Labdata.Object
            {
                AutomapType = automapType,
                SubObjects = subObjects
            });

            return (uint)Labdata.Objects.Count;
        }
    }
}
