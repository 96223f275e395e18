/*
 * Describes a placeable entity with a name, position, bounds and editor appearance that can be
 * loaded from and saved to XML, plus small enums for loose items, stations and reactor states.
 */
using System;
using Microsoft.Xna.Framework;
using System.Xml;

namespace Telrerex.Engine
{
    public interface IEntity
    {
        string Name { get; set; }

        string Type { get; }

        Vector2 Position { get; set; }

        Rectangle Rectangle { get; }

        float Radius { get; }

        Color EditorColor { get; }

        Rectangle EditorRectangle { get; }

        /// <summary>
        /// Read and Export are paired: Read parses an XmlNode, and Export produces an XmlElement
        /// from a given XmlDocument.
        /// </summary>
        IEntity Read(XmlNode node);

        XmlElement Export(XmlDocument doc);
    }

    public enum EntityLooseType : byte {
        None,
        WeaponPrimary,
        WeaponSecondary
    };

    public enum EntityStationType : byte {
        None,
        Health,
        Ammo,
        Random
    };

    public enum EntityReactorState : byte {
        Defused,
        Defusing,
        Armed,
        Arming,
        Blown
    };
}
