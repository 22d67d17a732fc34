/*
 * Declares a request record and a reply record with public fields, initialized so that unset
 * strings read as empty and the reply's signed item list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Logging;
using Jotunn.Managers;
using Jotunn.Utils;
using Weldero.Core;
using UnityEngine;
using UnityEngine.UI;

namespace Weldero.Networking;

internal sealed class AuthorityRequest { public int Multiplier; public int Count; public string Version = ""; public string Kind = ""; public string Transaction = ""; public string Recipe = ""; public string Prefab = ""; }
internal sealed class AuthorityReply { public string Kind = ""; public string Transaction = ""; public string Error = ""; public string Version = ""; public string PublicKey = ""; public string Config = ""; public List<SignedFate> Items = new(); }
