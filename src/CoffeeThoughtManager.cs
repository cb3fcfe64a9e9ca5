/*
 * Plays short ambient voice lines in shuffled rounds, so each of the four files plays once before
 * any repeats.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MSFS2024_VIP
{
    public class CoffeeThoughtManager
    {
        private readonly Random _random = new Random();
        private readonly List<string> _remaining = new List<string>();
        private readonly string[] _files = new[]
        {
            "AICofe.ogg",
            "AIquietly.ogg",
            "AIthought.ogg",
            "AIthoughts.ogg"
        };

        public string PlayNextBlocking(float volume)
        {
            string file = NextFile();
            AudioService.PlayBlocking(AppAssetService.GetSoundPath(Path.Combine("EventNormal", file)), volume, 180);
            return file;
        }

        /// <summary>
        /// Draws without replacement and refills when empty. The last file of one round can still
        /// be the first of the next.
        /// </summary>
        private string NextFile()
        {
            if (_remaining.Count == 0)
                _remaining.AddRange(_files);

            int index = _random.Next(_remaining.Count);
            string file = _remaining[index];
            _remaining.RemoveAt(index);
            return file;
        }
    }
}
