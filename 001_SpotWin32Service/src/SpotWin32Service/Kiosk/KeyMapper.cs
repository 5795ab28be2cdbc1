/*
 * Builds the binary value for the Windows Scancode Map registry entry from pairs of keys. Add
 * records source-to-target pairs, and GetRegistryEntryBytes lays them out between a fixed header
 * and a trailing terminator. Keys holds each supported key's scancode as two comma-separated hex
 * bytes, in the order they are stored.
 */
using System;
using System.Collections.Generic;

namespace SpotWin32Service.Kiosk
{
    public class KeyMapper : IKeyMapper
    {
        private readonly Dictionary<string, string> Mapping = new Dictionary<string, string>();
        private static readonly Dictionary<Key, string> Keys = new Dictionary<Key, string>()
        {
            { Key.Disable, "00,00" },
            { Key.WinLeft, "5b,e0" },
            { Key.WinRight, "5c,e0" },
            { Key.AltLeft, "38,00" },
            { Key.CtrlLeft, "1d,00" },
            { Key.CtrlRight, "1d,e0" },
        };

        public enum Key
        {
            Disable,
            WinLeft,
            WinRight,
            AltLeft,
            CtrlLeft,
            CtrlRight,
        }

        public bool Add(Key key, Key to)
        {
            if (!Keys.ContainsKey(key) || !Keys.ContainsKey(to))
            {
                return false;
            }

            // Dictionary.Add throws ArgumentException if the same source key is added twice, so
            // each key can be mapped only once per instance.
            Mapping.Add(Keys[key], Keys[to]);

            return true;
        }

        public byte[] GetRegistryEntryBytes()
        {
            // The layout is eight zero bytes, a four-byte entry count at offset 8, one four-byte
            // entry per mapping, then four zero bytes as a terminator. With 5 mappings the buffer
            // is 12 + 20 + 4 = 36 bytes and buffer[8] = 6, because the count includes the
            // terminator. Convert.ToByte throws if that count exceeds 255.
            byte[] headerBytes = new byte[4 * 3];

            var entries = Mapping.Count;

            byte[] footerBytes = new byte[4];

            var bufferSize = headerBytes.Length + entries * 4 + footerBytes.Length;
            byte[] buffer = new byte[bufferSize];

            buffer[8] = Convert.ToByte(entries + 1);

            if (entries > 0)
            {
                var scanMap = GetKeyMapBytes();
                scanMap.CopyTo(buffer, 12);
            }

            return buffer;
        }

        private byte[] GetKeyMapBytes()
        {
            int count = Mapping.Count;
            byte[] items = new byte[count * 4];

            var i = 0;
            foreach (var keymap in Mapping)
            {
                //Target scancode value
                string[] target = keymap.Value.Split(',');
                items[i] = Convert.ToByte(target[0], 16);
                items[i + 1] = Convert.ToByte(target[1], 16);

                //Source scancode value
                var source = keymap.Key.Split(',');
                items[i + 2] = Convert.ToByte(source[0], 16);
                items[i + 3] = Convert.ToByte(source[1], 16);

                i += 4;
            }

            return items;
        }

    }
}
