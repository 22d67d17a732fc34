/*
 * Holds one fixed set of visual tuning numbers for a fate: its rank and theme, plus counts and
 * strengths for surfaces, ribbons, particles, emission, height, motion, radiance and motifs, all
 * set once at construction.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using Weldero.Core;
using Weldero.Effects;
using Weldero.Items;
using UnityEngine;
using UnityEngine.Rendering;

namespace Weldero.Visuals
{
    public sealed class FateVisualProfile
    {
        public int Rank { get; }
        public string Theme { get; }
        public int FlameSurfaces { get; }
        public int RibbonCount { get; }
        public int ParticleLimit { get; }
        public float EmissionRate { get; }
        public float Height { get; }
        public float Motion { get; }
        public float Radiance { get; }
        public int MotifCount { get; }
        /// <summary>
        /// Internal, so profiles are built inside this assembly, as FateVisuals.Profile does;
        /// motifs is zero when omitted.
        /// </summary>
        internal FateVisualProfile(int rank, string theme, int surfaces, int ribbons,
            int particles, float emission, float height, float motion, float radiance,
            int motifs = 0)
        {
            Rank = rank; Theme = theme; FlameSurfaces = surfaces; RibbonCount = ribbons;
            ParticleLimit = particles; EmissionRate = emission; Height = height;
            Motion = motion; Radiance = radiance; MotifCount = motifs;
        }
    }
}
