
/*
 * Holds a received DFS13 frame, which the constructor tags as the last financial result, and
 * answers the local-mode result queries from it. The constructor copies the frame and keeps a text
 * copy. When that text holds a semicolon, it also splits the text into tokens. Each getter then
 * reads raw bytes of the copy, fixed text positions from 3 on, or a token by index through
 * GetElement. The fields are private and only read after construction, so the getters may be
 * called in any order and any number of times.
 */
namespace FENSAREX.BAXI
{
    class DFS13LastFinancialTransactionResult : DFS13Message
    {
        internal enum enLMMessageTemplate
        {
            NOT_USED,
            SIMPLE_ACCEPTED_NO_UPDATE_ACC,
            SIMPLE_ACCEPTED_UPDATE_ACC,
            SIMPLE_REJECTED,
            SIMPLE_UNKNOWN
        };

        /// <summary>
        /// Text form of the whole frame; GetLMIssuer reads it by character position and
        /// GetLMResultData returns it as is.
        /// </summary>
        private string _dataString;
        /// <summary>
        /// Stays null when the text has no semicolon, and then every token getter returns an empty
        /// string.
        /// </summary>
        private string[] _tokens;
        private enLMMessageTemplate _template;

        /// <summary>
        /// Only the first frameLength bytes are kept, so frameLength must not exceed frame.Length;
        /// the new array keeps this message apart from later changes to the caller's buffer.
        /// </summary>
        internal DFS13LastFinancialTransactionResult(byte[] frame, int frameLength) : base(Type.DFS13_FRAME)
        {
            _dataLength = frameLength;
            _data = new byte[_dataLength];

            System.Array.Copy(frame, 0, _data, 0, _dataLength);
            _dataString = new string(Conversions.ByteArr2CharArr(_data, _dataLength));

            if (_dataString.IndexOf(';') != -1)
            {
                // Split makes at most 50 tokens; after the 49th semicolon the rest of the text,
                // semicolons included, stays in token 49.
                _tokens = _dataString.Split(new char[] { ';' }, 50);
            }

            _usrMsgType = UsrMsgType.LAST_FINANCIAL_RESULT;
            _cmd = Cmd.LAST_FINANCIAL_RESULT;
        }

        /// <summary>
        /// Decides in a fixed order: the template, then a verification method of 3 from token 2,
        /// then bytes 1 and 2, so the frame needs at least three bytes. For example, a token 2 of
        /// "3" gives 3 whatever the bytes are; otherwise bytes 32 and 48 give 1, 32 and 33 give 2,
        /// 32 and 32 give 0, and any byte 1 other than 32 gives 2.
        /// </summary>
        internal override int GetLMResult()
        {
            int result = 0;

            // _template is never set in this class, so it stays NOT_USED and the 99 branch is not
            // reached here.
            if (_template == enLMMessageTemplate.SIMPLE_UNKNOWN)
            {
                result = 99;
            }
            else if (3 == GetLMVerificationMethod())
            {
                result = 3;
            }
            else
            {
                switch (_data[1])
                {
                    case 32:
                        switch (_data[2])
                        {
                            case 32:
                            case 34:
                                result = 0;
                                break;

                            case 33:
                                result = 2;
                                break;

                            case 48:
                                result = 1;
                                break;

                            default:
                                result = 0;
                                break;
                        }
                        break;

                    case 33:
                        result = 2;
                        break;

                    default:
                        result = 2;
                        break;
                }
            }

            return result;
        }

        internal override string GetLMResultData() { return _dataString; }

        /// <summary>
        /// Byte 2 as a number, the same byte GetLMResult checks under a byte 1 of 32.
        /// </summary>
        internal override int GetLMAccumulatorUpdate() { return _data[2]; }

        /// <summary>
        /// GET LOCAL MODE RESULT DATA FROM EXTERNAL DEVICES
        /// </summary>

        /// <param name="issIdLen">The length of issuer id in characters</param>
        internal override int GetLMIssuer(int issIdLen = 2)
        {
            int issIdInt = 0;

            if (null != _dataString && _dataString.Length >= 5)
            {
                if (';' == _dataString[3] ||
                    ';' == _dataString[4])
                {
                    return 0;
                }
                try
                {
                    issIdInt = int.Parse(_dataString.Substring(3, issIdLen));
                }
                catch (System.Exception)
                {
                }
            }

            return issIdInt;
        }

        /// <summary>
        /// GET LOCAL MODE RESULT DATA ON I/F
        /// </summary>

        /// <param name="issIdLen">The length of issuer id in characters</param>
        internal override string GetLMTruncatedPan(int issIdLen = 2)
        {
            if (_tokens != null)
            {
                if (_tokens[0].Length > (3 + issIdLen))
                {
                    return _tokens[0].Substring(3 + issIdLen);
                }
            }

            return "";
        }
        internal override string GetLMTimeStamp() { return GetElement(1); }
        /// <summary>
        /// Returns -1 for a missing, empty or non-numeric token 2, which GetLMResult treats as "not
        /// 3".
        /// </summary>
        internal override int GetLMVerificationMethod()
        {
            try
            {
                return int.Parse(GetElement(2));
            }
            catch { }
            return -1;
        }
        internal override string GetLMSessionNumber() { return GetElement(3); }
        internal override string GetLMStanAuth() { return GetElement(4); }
        internal override string GetLMSequenceNumber() { return GetElement(5); }

        /// <summary>
        /// Token 6 as an integer; 0 for empty, missing or unparsable text, so a 0 cannot tell an
        /// absent amount from a zero one.
        /// </summary>
        internal override int GetLMTotalAmount()
        {
            int amountInt = 0;
            if (GetElement(6).Length > 0)
            {
                try
                {
                    amountInt = int.Parse(GetElement(6));
                }
                catch (System.Exception)
                {
                }
            }

            return amountInt;
        }
        /// <summary>
        /// Same rule as GetLMTotalAmount, on token 7.
        /// </summary>
        internal override int GetLMRejectionSource()
        {
            int srcInt = 0;
            if (GetElement(7).Length > 0)
            {
                try
                {
                    srcInt = int.Parse(GetElement(7));
                }
                catch (System.Exception)
                {
                }
            }

            return srcInt;
        }
        internal override string GetLMRejectionReason() { return GetElement(8); }

        /// <summary>
        /// Same rule on token 9.
        /// </summary>
        internal override int GetLMTipAmount()
        {
            int amountInt = 0;
            if (GetElement(9).Length > 0)
            {
                try
                {
                    amountInt = int.Parse(GetElement(9));
                }
                catch (System.Exception)
                {
                }
            }

            return amountInt;
        }

        /// <summary>
        /// Same rule on token 10.
        /// </summary>
        internal override int GetLMSurchargeAmount()
        {
            int amountInt = 0;
            if (GetElement(10).Length > 0)
            {
                try
                {
                    amountInt = int.Parse(GetElement(10));
                }
                catch (System.Exception)
                {
                }
            }

            return amountInt;
        }

        internal override string GetLM_TerminalID() { return GetElement(11); }
        internal override string GetLM_AcquirerMerchantID() { return GetElement(12); }
        internal override string GetLM_CardIssuerName() { return GetElement(13); }
        internal override string GetLM_ResponseCode() { return GetElement(14); }
        internal override string GetLM_TCC() { return GetElement(15); }
        internal override string GetLM_AID() { return GetElement(16); }
        internal override string GetLM_TVR() { return GetElement(17); }
        internal override string GetLM_TSI() { return GetElement(18); }
        internal override string GetLM_ATC() { return GetElement(19); }
        internal override string GetLM_AED() { return GetElement(20); }
        internal override string GetLM_IAC() { return GetElement(21); }
        internal override string GetLM_OrganisationNumber() { return GetElement(22); }
        internal override string GetLM_BankAgent() { return GetElement(23); }
        internal override string GetLM_EncryptedPAN() { return GetElement(24); }
        internal override string GetLM_AccountType() { return GetElement(25); }
        internal override string GetLM_OptionalData() { return GetElement(26); }

        internal override string GetLM_TransactionType() { return GetElement(28); }
        internal override string GetLM_PAR() { return GetElement(29); }

        // Add Sep 25 2019 For new E-Commerce Report: add ProductType in local LastFinancialResult
        internal override string GetLM_ProductType() { return GetElement(30); }

        /// <summary>
        /// Every token getter goes through here, so none of them returns null: out-of-range indexes
        /// and a null token array both give "".
        /// </summary>
        private string GetElement(int index)
        {
            if (_tokens != null)
            {
                if (index < _tokens.Length)
                {
                    return _tokens[index];
                }
            }
            return "";
        }
    }
}
