
/*
 * Represents a local-mode DFS13 message in one of two ways: parsed from a frame of received bytes,
 * or built from a template as a fixed three-byte answer. Both constructors leave a byte copy and
 * its text form. Only parsed frames containing a semicolon also get tokens. The getters read
 * status from bytes 1 and 2, the issuer and truncated PAN from the start of the text, and other
 * fields by token index. _template tells the two kinds apart: only the template constructor sets
 * it, and GetLMResult checks it before anything else.
 */
namespace FENSAREX.BAXI
{
    class DFS13LocalModeMessage : DFS13Message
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
        /// Internal rather than private, so other code in the assembly can reach these directly;
        /// the getters only read them.
        /// </summary>
        internal string     _dataString;
        /// <summary>
        /// Null for template-built messages and for frames without a semicolon, and then every
        /// token getter returns "".
        /// </summary>
        internal string[]   _tokens;
        internal enLMMessageTemplate   _template;

        internal DFS13LocalModeMessage(byte[] frame, int frameLength) : base(Type.DFS13_FRAME)
        {
            _dataLength = frameLength;
            _data = new byte[_dataLength];

            System.Array.Copy(frame, 0, _data, 0, _dataLength);
            _dataString = new string(Conversions.ByteArr2CharArr(_data, _dataLength));

            if (_dataString.IndexOf(';') != -1)
            {
                // Capped at 50 tokens; the last one keeps the rest of the text, semicolons
                // included.
                _tokens = _dataString.Split(new char[] { ';' }, 50);
            }

            _usrMsgType = UsrMsgType.LOCAL_MODE;
            _cmd = Cmd.LOCAL_MODE;
        }

        /// <summary>
        /// Builds a 3-byte frame: byte 0 is the LOCAL_MODE command, bytes 1 and 2 hold the status that
        /// GetLMResult reads.
        /// </summary>
        internal DFS13LocalModeMessage(enLMMessageTemplate template) : base(Type.DFS13_FRAME)
        {
            // Each template fixes bytes 1 and 2, and GetLMResult turns them into:
            // SIMPLE_ACCEPTED_NO_UPDATE_ACC (32, 48) gives 1, SIMPLE_ACCEPTED_UPDATE_ACC (32, 32)
            // gives 0, SIMPLE_REJECTED (33, 48) gives 2, and SIMPLE_UNKNOWN gives 99.
            _template = template;
            switch (_template)
            {
                case enLMMessageTemplate.SIMPLE_ACCEPTED_NO_UPDATE_ACC:  /* SIMPLE ACCEPTED */
                    _data = new byte[3] { Cmd.LOCAL_MODE, 32, 48 };
                    break;

                case enLMMessageTemplate.SIMPLE_ACCEPTED_UPDATE_ACC:  /* SIMPLE ACCEPTED */
                    _data = new byte[3] { Cmd.LOCAL_MODE, 32, 32 };
                    break;

                case enLMMessageTemplate.SIMPLE_REJECTED:  /* SIMPLE REJECTED  */
                    _data = new byte[3] { Cmd.LOCAL_MODE, 33, 48 };
                    break;

                case enLMMessageTemplate.SIMPLE_UNKNOWN:  /* SIMPLE UNKNOWN */
                    // Byte 1 here is 41, but GetLMResult returns 99 for this template because of
                    // _template before it reads the bytes.
                    _data = new byte[3] { Cmd.LOCAL_MODE, 41, 48 };
                    break;

                default:
                    Error.Fatal("enLMMessageTemplate: unknown type");
                    break;
            }

            // With no tokens here, GetLMVerificationMethod returns -1, so the bytes decide the
            // result; GetLMIssuer returns 0 because three characters are fewer than five.
            if (null != _data)
            {
                _dataLength = _data.Length;
                _dataString = new string(Conversions.ByteArr2CharArr(_data, _dataLength));
            }
            else
            {
                // With _data null, GetLMResult and GetLMAccumulatorUpdate throw NullReferenceException.
                _dataLength = 0;
            }
            _usrMsgType = UsrMsgType.LOCAL_MODE;
            _cmd = Cmd.LOCAL_MODE;
        }

        /// <summary>
        /// Order matters: the template first, then a verification method of 3, then the bytes. For
        /// a parsed frame with token 2 of "3" the result is 3 regardless of bytes. Otherwise, under
        /// a byte 1 of 32, byte 2 of 48 gives 1, 33 gives 2, and anything else gives 0; any byte 1
        /// other than 32 gives 2.
        /// </summary>
        internal override int GetLMResult()
        {
            int result = 0;
            // Only the template constructor sets _template, so frames parsed from the terminal never
            // return 99.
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
        /// 48 or 32 for the two accepting templates, and whatever the terminal sent for parsed
        /// frames; needs at least three bytes.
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
        /// -1 for a missing, empty or non-numeric token 2; a result of 3 makes GetLMResult return
        /// 3.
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
        /// 0 for an empty, missing or unparsable token 6, the same as a real zero amount.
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
        /// Same rule on token 7.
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
        internal override string GetLM_XZCounter() { return GetElement(27); }

        internal override string GetLM_TransactionType() { return GetElement(28); }
        internal override string GetLM_PAR() { return GetElement(29); }

        // Add Sep 25 2019 For new E-Commerce Report: add ProductType in local LastFinancialResult
        internal override string GetLM_ProductType() { return GetElement(30); }

        /// <summary>
        /// Gives "" rather than null when there are no tokens or index is past the last one.
        /// </summary>
        private string GetElement(int index)
        {
            if(_tokens != null)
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
