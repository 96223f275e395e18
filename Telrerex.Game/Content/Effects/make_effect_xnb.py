#!/usr/bin/env python3
"""Writes placeholder effect .xnb files: an EffectReader payload holding MonoGame's own compiled sprite shader
(SpriteEffect.ogl.mgfxo, embedded in MonoGame.Framework.dll). Its pass keeps only the pixel shader, so SpriteBatch's
vertex shader stays bound; its effect key is a hash of its bytes, so the device's effect cache doesn't hand back SpriteBatch's own.
A LightEffect also gets the technique "DebugDraw" (World.LightsDrawDebug), a copy of "SpriteBatch".
Usage: make_effect_xnb.py [MonoGame.Framework.dll] OUT.xnb..."""
import glob, os, struct, sys, zlib

def mgfx(dll, light):
    data, i = open(dll, "rb").read(), 0
    while (i := data.find(b"MGFX", i + 1)) > 0:
        n = struct.unpack("<i", data[i - 4:i])[0]
        if 8 < n <= len(data) - i and data[i + 4] == 10 and b"SpriteBatch" in data[i:i + n]:
            fx = bytearray(data[i:i + n])
            k = fx.rindex(b"\x0bSpriteBatch")  # technique name, annotations, passes, pass name, annotations, vertex shader
            fx[k + 25:k + 29] = b"\xff" * 4
            if light:
                fx[k - 4:] = struct.pack("<i", 2) + fx[k:-4] + b"\x09DebugDraw" + fx[k + 12:-4] + fx[-4:]
            fx[6:10] = struct.pack("<I", zlib.crc32(fx[10:]))
            return bytes(fx)
    sys.exit("no SpriteEffect MGFX in " + dll)

def xnb(payload):
    name = b"Microsoft.Xna.Framework.Content.EffectReader"
    body = bytes([1, len(name)]) + name + struct.pack("<i", 0) + bytes([0, 1]) + struct.pack("<i", len(payload)) + payload
    return b"XNBd" + bytes([5, 0]) + struct.pack("<i", 10 + len(body)) + body

args = sys.argv[1:]
dll = args.pop(0) if args and args[0].endswith(".dll") else glob.glob(os.path.expanduser(
    "~/.nuget/packages/monogame.framework.desktopgl/3.8.1.303/lib/*/MonoGame.Framework.dll"))[0]
for out in args:
    open(out, "wb").write(xnb(mgfx(dll, "LightEffect" in out)))
