/*
 * Holds one receipt as public fields: who crafted which recipe and prefab, with what multiplier
 * and count bounds, plus the item profile, signed items, config text, preparation time and a
 * commit flag.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Logging;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Weldero.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Weldero.Networking;

internal sealed class Receipt
{
    public int Schema = 1;
    public string Transaction = "";
    public string Host = "";
    public long Player;
    public string CrafterName = "";
    public string Recipe = "";
    public string Prefab = "";
    public int Multiplier;
    public int MaximumCount;
    public int MinimumCount;
    public ItemProfile Profile = new();
    public List<SignedFate> Items = new();
    public string Config = "";
    public DateTime PreparedUtc;
    public bool Committed;
    /// <summary>
    /// Json.NET leaves this key out of the output when the value is null, rather than writing null.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public SignedFate? OutputExclusion;
}
