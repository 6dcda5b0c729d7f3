/*
 * Carries the outcome of a finished financial transaction to .NET event handlers and to COM
 * clients. The code raising the event fills the public fields after construction. Nothing here
 * checks or derives a value, so any field left unset reads as null for strings or zero for
 * integers.
 */
using System;
using System.Runtime.InteropServices;

namespace FENSAREX.BAXI
{
	/// <summary>
	/// Result data of the last financial transaction.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[Guid("49813019-04FB-48F0-B6E4-480F235F9C89")]
	public class LastFinancialResultEventArgs : EventArgs
	{	
		/// <summary>
		/// A COM-visible class needs a public parameterless constructor so COM can create it; this
		/// one assigns nothing.
		/// </summary>
		public LastFinancialResultEventArgs()
		{
		}
		/// <summary>
		/// Late-bound callers reach fields by these dispatch ids, so renumbering or reusing one
		/// breaks them; with AutoDual, reordering the fields also changes the dual interface.
		/// </summary>
		[DispId(1)]
		public string ResultData;
		[DispId(2)]
		public int Result;
		[DispId(3)]
		public int AccumulatorUpdate;
		[DispId(4)]
		public int IssuerId;
		[DispId(5)]
		public string TruncatedPan;
		[DispId(6)]
		public string Timestamp;
		[DispId(7)]
		public int VerificationMethod;
		[DispId(8)]
		public string SessionNumber;
		[DispId(9)]
		public string StanAuth;
		[DispId(10)]
		public string SequenceNumber;
		[DispId(11)]
		public int TotalAmount;
		[DispId(12)]
		public int RejectionSource;
		[DispId(13)]
		public string RejectionReason;
		[DispId(14)]
		public int TipAmount;
		[DispId(15)]
		public int SurchargeAmount;
		[DispId(16)]
		public string TerminalID;
		[DispId(17)]
		public string AcquirerMerchantID;
		[DispId(18)]
		public string CardIssuerName;
		[DispId(19)]
		public string ResponseCode;
		[DispId(20)]
		public string TCC;
		[DispId(21)]
		public string AID;
		[DispId(22)]
		public string TVR;
		[DispId(23)]
		public string TSI;
		[DispId(24)]
		public string ATC;
		[DispId(25)]
		public string AED;
		[DispId(26)]
		public string IAC;
		[DispId(27)]
		public string OrganisationNumber;
		[DispId(28)]
		public string BankAgent;
		[DispId(29)]
		public string EncryptedPAN;
		[DispId(30)]
		public string AccountType;
		[DispId(31)]
		public string OptionalData;
		[DispId(32)]
		public string XZCounter;
		[DispId(33)]
		public string TransactionType;
		[DispId(34)]
		public string PAR;
		/// <summary>
		/// ProductType holds the highest id, 35, so a new field takes 36 rather than filling a gap.
		/// </summary>
		[DispId(35)]
		public string ProductType;
		
		}
}
