/*
 * Declares two static fields, a direction vector and an effect list, that other parts of this
 * partial plugin class can share.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using HarmonyLib;

public sealed partial class WayfarersStaff : BaseUnityPlugin
{
    /// <summary>
    /// Starts as Vector3.zero until something assigns it.
    /// </summary>
    private static Vector3 direction;
    /// <summary>
    /// Stays null until assigned.
    /// </summary>
    private static EffectList dashEffects;
}
