/*
 * Groups five read-only values (a floor point, a front vector, a width, a height and an integer
 * seed) into an immutable struct whose constructor stores each argument unchanged.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SnowDay
{
    internal readonly struct DoorSite
    {
        internal readonly Vector3 Floor;
        internal readonly Vector3 Front;
        internal readonly float Width;
        internal readonly float Height;
        internal readonly int Seed;

        internal DoorSite(Vector3 floor, Vector3 front, float width, float height, int seed)
        {
            Floor = floor;
            Front = front;
            Width = width;
            Height = height;
            Seed = seed;
        }
    }
}
