/*
 * Plain data shapes passed between the forge quote, cost and request code. A quote carries whether
 * the action is allowed, its error or explanation, and per-material amounts with availability. An
 * order lists item descriptions and combined ingredient amounts, and the service compares these
 * lists by their JSON form.
 */
using Jotunn;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Weldero.Core;
using Weldero.Crafting;
using Weldero.Items;
using Weldero.Networking;
using System;
using System.Collections.Generic;

namespace Weldero.Forging;

public sealed class ForgeMaterial
{
    public string Name = "";
    public int Amount;
    public Sprite? Icon;
    public int InventoryAvailable;
    /// <summary>
    /// Compared against Amount when a reforge is quoted; any material short here blocks the quote.
    /// </summary>
    public int Available;
}

public sealed class ForgeQuote
{
    public bool Allowed;
    public string Error = "";
    public string Explanation = "";
    public string MaterialSource = "";
    public IReadOnlyList<ForgeMaterial> Materials = Array.Empty<ForgeMaterial>();
}

public sealed class ForgeIngredient
{
    public string Prefab = "";
    public int Amount;
}
public sealed class ForgeItem
{
    public string Key = "";
    public string Prefab = "";
    public string Recipe = "";
    public string Ingredient = "";
    public int Quality = 1;
    public int Variant;
    public int WorldLevel;
    /// <summary>
    /// The item's signed fate as it stood when the order was described.
    /// </summary>
    public SignedFate Original = new();
}

public sealed class ForgeOrder
{
    public string Configuration = "";
    public string Fingerprint = "";
    public List<ForgeItem> Items = new();
    public List<ForgeIngredient> Materials = new();
}
