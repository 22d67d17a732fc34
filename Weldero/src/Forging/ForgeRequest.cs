/*
 * Defines the message types exchanged for a forge action: a request identified by id, with its
 * order, decision, transaction, payment proof and station, and a reply holding success, record or
 * error.
 */
using Weldero.Core;

namespace Weldero.Forging;

public sealed class ForgeRequest
{
	public string RequestId = "";
	public string Version = "";
	public string Action = "";
	public ForgeDecision? Decision;
	public ForgeOrder Order = new();
	public string TransactionId = "";
	public string PaymentProof = "";
	public long StationUser;
	public uint StationId;
}

public sealed class ForgeReply
{
	public bool Success;
	public string RequestId = "";
	public string Action = "";
	public ForgeRecord? Record;
	public string TransactionId = "";
	public string Error = "";
}
