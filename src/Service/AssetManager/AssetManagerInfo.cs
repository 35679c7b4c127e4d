/*
 * Describes the asset packs and which pack holds each asset, and writes that description to a
 * stream in one of two forms. One Newtonsoft serializer is used for both, and the flag only picks
 * the writer: BSON when binarize is set, JSON text otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

namespace VellaNo.Service.AssetManager
{
    public enum AssetPackType
    {
        AB,
        Raw,
    }

    public class AssetPackInfo
    {
        /// <summary>
        /// Newtonsoft writes enums as numbers by default, so the tests read Type back as an int.
        /// </summary>
        public AssetPackType Type;
        public string[] Dependencies;
        public string CheckCode;
        public long Size;
    }

    public class AssetInfo
    {
        public string PackPath;
    }

    public class AssetManagerInfo
    {
        public string Version;
        public DateTime Date;
        public Dictionary<string, AssetPackInfo> Packs;
        public Dictionary<string, AssetInfo> Assets;

        /// <summary>
        /// Disposing either writer closes the caller's stream as well, so the stream can't be
        /// written to again after this returns.
        /// </summary>
        static public void Serialize(Stream stream, AssetManagerInfo info, bool binarize)
        {
            JsonSerializer serializer = new JsonSerializer();
            if (binarize)
            {
                using (BsonDataWriter writer = new BsonDataWriter(stream))
                {
                    serializer.Serialize(writer, info);
                }
            }
            else
            {
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    serializer.Serialize(writer, info);
                }
            }
        }
    }
}
