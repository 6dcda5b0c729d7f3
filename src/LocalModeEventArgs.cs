/*
 * Carries the outcome of a transaction done in local mode, in the same public-field shape as
 * LastFinancialResultEventArgs. DispIds 1 to 35 follow that class's order, and only the first
 * field has a different name. Consumers can therefore read both kinds of result with the same
 * numeric ids.
 */
using System;
using System.Runtime.InteropServices;

namespace FENSAREX.BAXI
{
	/// <summary>
	/// Result data of a transaction performed in local mode.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual), 
	Guid("1174EC3D-3373-4CDB-AA91-CBFAC0AB8C09")]
	public class LocalModeEventArgs : EventArgs
	{	
		/// <summary>
		/// COM needs this public parameterless constructor to create the class; every field then
		/// holds its default until assigned.
		/// </summary>
		public LocalModeEventArgs()
		{
		}
		/// <summary>
		/// This id matches ResultData in LastFinancialResultEventArgs, so late-bound code reading
		/// id 1 gets the raw result text from either class.
		/// </summary>
		[DispId(1)]
		public string LocalModeResultData;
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
		/// Keep new ids in step with LastFinancialResultEventArgs so the two classes stay
		/// interchangeable by id.
		/// </summary>
		[DispId(35)]
		public string ProductType;
	
	}

}
