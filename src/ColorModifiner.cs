/*
 * Pairs a float multiplier with a Color offset; the constructor sets both, which stay publicly
 * writable.
 */
using UnityEngine;

namespace NormeVan
{
    public class ColorModifiner
    {
        public float ColorMultiplier;
        public Color ColorOffset;

        public ColorModifiner(float multiplier, Color offset)
        {
            this.ColorMultiplier = multiplier;
            this.ColorOffset = offset;
        }
    }
}
