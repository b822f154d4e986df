/*
 * Outcomes in the analytics pipeline: why reading a record failed, what to do with a segment, and
 * the result of sending a batch.
 */
namespace ELM.Model.Diagnostics.Analytics
{
	public enum RecordReadError
	{
		None,
		EndOfStream,
		TruncatedHeader,
		TruncatedBody,
		CrcMismatch,
		LengthExceedsMax
	}

	public enum SegmentDisposition
	{
		Delete,
		Keep,
		DeadLetter
	}

	public enum TransportOutcome
	{
		Delivered,
		DropBatch,
		RetryBackoff,
		Split
	}
}
