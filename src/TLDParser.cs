/*
 * Builds, checks and reads TLD fields, each laid out as a four-digit ASCII tag, US, a four-digit
 * decimal value length, US, the value and RS. A send-data message from the terminal becomes one
 * field plus a type text. Some codes already carry TLD data and pass through; others carry bare
 * data that is wrapped under a tag chosen by the code. Fields going the other way become
 * GUICMD_SENDDATA commands whose Data starts with a ten-character prefix, which
 * IsBankModeSendDataTLDRequest recognises. Reading walks fields in order with GetNextTLDTag, and
 * GetTLDTag returns the value of the first matching one.
 */
using System;

namespace FENSAREX.BAXI
{
    public class TLDParser
    {
        internal const int TLD_FIELD_MAX_LENGTH = 1000;
        /// <summary>
        /// Ten is the fixed header of every field: four tag digits, US, four length digits, US. The
        /// other offsets come from it: minus 6 and half minus 1 both give 4, the tag length and the
        /// digit count, and minus 1 gives 9, the index of the second US.
        /// </summary>
        internal const int TLD_FIELD_MIN_LENGTH = 10;

        /// <summary>
        /// Largest value size, in bytes, that ValidateTldField accepts between the header and the
        /// closing RS.
        /// </summary>
        internal const int MAX_LENGTH_TLD_DATA = 10000;

        #region TLD-FIELDS
        //CAUTION, always add a new line with the TAG and TAGVALUE after last TLD_TAG_.... statement
        internal static byte[] TLD_TAG_TEST_INFO = new byte[] { (byte)'1', (byte)'0', (byte)'0', (byte)'0' };
        /// <summary>
        /// Every tag is four ASCII digit bytes; GetTLDTag compares exactly four bytes, and
        /// BuildTLDField builds nothing for a tag of any other length.
        /// </summary>
        internal static byte[] TLD_TAG_STATUS_INFO = new byte[] { (byte)'1', (byte)'0', (byte)'0', (byte)'1' };
        public static byte[] TLD_TAG_TERMINAL_ID = new byte[] { (byte)'1', (byte)'0', (byte)'0', (byte)'2' };
        internal static byte[] TLD_TAG_SITE_ID = new byte[] { (byte)'1', (byte)'0', (byte)'0', (byte)'3' };
        internal static byte[] TLD_TAG_TERMINAL_VERSION = new byte[] { (byte)'1', (byte)'0', (byte)'0', (byte)'4' };
        internal static byte[] TLD_TAG_SWC_VERSION = new byte[] { (byte)'1', (byte)'0', (byte)'0', (byte)'5' };
        internal static byte[] TLD_TAG_ITU_SERIAL_NO = new byte[] { (byte)'1', (byte)'0', (byte)'1', (byte)'0' };
        internal static byte[] TLD_TAG_ENC_CARD_NO = new byte[] { (byte)'3', (byte)'0', (byte)'0', (byte)'7' };
        internal static byte[] TLD_TAG_ENC_CARD_NO_AND_ISSUER = new byte[] { (byte)'3', (byte)'0', (byte)'0', (byte)'8' };
        internal static byte[] TLD_TAG_REPORTS_DATA_HEADER = new byte[] { (byte)'4', (byte)'0', (byte)'0', (byte)'0' };
        internal static byte[] TLD_TAG_RECONC_AMOUNTS = new byte[] { (byte)'4', (byte)'0', (byte)'0', (byte)'1' };
        internal static byte[] TLD_TAG_X_REPORT_AMOUNTS = new byte[] { (byte)'4', (byte)'0', (byte)'0', (byte)'2' };
        internal static byte[] TLD_TAG_Z_REPORT_AMOUNTS = new byte[] { (byte)'4', (byte)'0', (byte)'0', (byte)'3' };
        internal static byte[] TLD_TAG_INFO_FIELD = new byte[] { (byte)'4', (byte)'0', (byte)'0', (byte)'4' };
        internal static byte[] TLD_TAG_TOPUP_CODE_DATA = new byte[] { (byte)'4', (byte)'0', (byte)'0', (byte)'5' };
        internal static byte[] TLD_TAG_TERMINAL_REBOOT = new byte[] { (byte)'1', (byte)'0', (byte)'1', (byte)'6' };
        internal static byte[] TLD_TAG_DEF_AUTH_DATA = new byte[] { (byte)'4', (byte)'0', (byte)'0', (byte)'6' };

        /// <summary>
        /// ASCII unit separator, placed after the tag and after the length digits.
        /// </summary>
        internal const byte US = 0x1f;
        /// <summary>
        /// ASCII record separator, placed right after each value to close the field.
        /// </summary>
        internal const byte RS = 0x1e;

        /// <summary>
        /// GetTldTypeFromString maps REQ, RESP, CMD, STATUS and INFO to these;
        /// BuildGuiCmdSendDataFromTLD accepts only REQUEST and COMMAND.
        /// </summary>
        internal enum enType
        {
            NOT_SET = 0,
            REQUEST = 1,
            RESPONSE = 2,
            COMMAND = 3,
            STATUS = 4,
            INFO = 5,
        }

        /// <summary>
        /// TLD response and terminal-status codes are passed through unchanged; report, top-up,
        /// info, card-number and deferred-auth codes are wrapped by BuildTLDField. Any other code,
        /// or a message without a data field, returns false with tldField null.
        /// </summary>
        internal static bool CreateTldFieldFromReceivedSendData(DFS13SendDataMessage sendDataMessage, out byte[] tldField, out string tldTypeAsString)
        {
            bool returncode = true;

            // Default type text for the wrapped codes; the pass-through and card-number cases
            // replace it. Every text set here is one GetTldTypeFromString accepts.
            tldTypeAsString = "INFO";

            tldField = null;

            var sendDataCode = sendDataMessage.GetSendDataCode();

            byte[] dataField;
            if (sendDataMessage.GetDataFieldInSendDataBuffer(out dataField))
            {
                switch (sendDataCode)
                {
                    case DFS13SendDataMessage.SendDataCode.TLD_RESPONSE_FROM_ITU_TO_ECR:
                        tldField = dataField;
                        tldTypeAsString = "RESP";
                        break;
                    case DFS13SendDataMessage.SendDataCode.TLD_TERM_STAT_FROM_ITU_TO_ECR:
                        tldField = dataField;
                        tldTypeAsString = "STATUS";
                        break;
                    case DFS13SendDataMessage.SendDataCode.REC_DATA_AMOUNTS:
                        BuildTLDField(TLD_TAG_RECONC_AMOUNTS, dataField, out tldField);
                        break;
                    case DFS13SendDataMessage.SendDataCode.REPORTS_DATA_HEADER:
                        BuildTLDField(TLD_TAG_REPORTS_DATA_HEADER, dataField, out tldField);
                        break;
                    case DFS13SendDataMessage.SendDataCode.X_REPORT_DATA_AMOUNTS:
                        BuildTLDField(TLD_TAG_X_REPORT_AMOUNTS, dataField, out tldField);
                        break;
                    case DFS13SendDataMessage.SendDataCode.Z_REPORT_DATA_AMOUNTS:
                        BuildTLDField(TLD_TAG_Z_REPORT_AMOUNTS, dataField, out tldField);
                        break;
                    case DFS13SendDataMessage.SendDataCode.TOPUP_DATA_FROM_ITU_TO_ECR:
                        BuildTLDField(TLD_TAG_TOPUP_CODE_DATA, dataField, out tldField);
                        break;
                    case DFS13SendDataMessage.SendDataCode.INFO_FIELD:
                        BuildTLDField(TLD_TAG_INFO_FIELD, dataField, out tldField);
                        break;
                    case DFS13SendDataMessage.SendDataCode.ENCR_CARD_NUM:
                        tldTypeAsString = "RESP";
                        BuildTLDField(TLD_TAG_ENC_CARD_NO, dataField, out tldField);
                        break;
                    case DFS13SendDataMessage.SendDataCode.ENCR_CARD_NUM_AND_ISSUER_ID:
                        tldTypeAsString = "RESP";
                        BuildTLDField(TLD_TAG_ENC_CARD_NO_AND_ISSUER, dataField, out tldField);
                        break;
                    case DFS13SendDataMessage.SendDataCode.TLD_TAG_DEF_AUTH_HEADER:
                        BuildTLDField(TLD_TAG_DEF_AUTH_DATA, dataField, out tldField);
                        break;
                    default:
                        returncode = false;
                        break;
                }
            }
            else
            {
                returncode = false;
            }

            return returncode;
        }

        /// <summary>
        /// Exact, case-sensitive match; any other text, null included, gives NOT_SET and false.
        /// </summary>
        internal static bool GetTldTypeFromString(string typeString, out enType type)
        {
            bool returncode = true;

            type = enType.NOT_SET;

            if (typeString == "REQ")
            {
                type = enType.REQUEST;
            }
            else if (typeString == "RESP")
            {
                type = enType.RESPONSE;
            }
            else if (typeString == "CMD")
            {
                type = enType.COMMAND;
            }
            else if (typeString == "STATUS")
            {
                type = enType.STATUS;
            }
            else if (typeString == "INFO")
            {
                type = enType.INFO;
            }
            else
            {
                returncode = false;
            }

            return returncode;
        }

        /// <summary>
        /// Both bounds are inclusive; callers pass 48 and 57, the ASCII codes of '0' and '9', to
        /// require a decimal digit.
        /// </summary>
        private static bool IsInRange(byte c, int minValue, int maxValue)
        {
            bool returncode;

            if ((c <= maxValue) && (c >= minValue))
            {
                returncode = true;
            }
            else
            {
                returncode = false;
            }

            return returncode;
        }

        /// <summary>
        /// Builds a new array of data.Length + 11 bytes. Example: tag 4001 and data ABC give 4001
        /// US 0003 US ABC RS, 14 bytes. A tag that isn't four bytes long leaves tldField null.
        /// </summary>
        internal static void BuildTLDField(byte[] tag, byte[] data, out byte[] tldField)
        {
            tldField = null;

            if (tag.Length == TLD_FIELD_MIN_LENGTH - 6)
            {

                string lenData = data.Length.ToString();
                char[] tempLenTab = new char[] { '0', '0', '0', '0' };

                // Right-aligns the decimal length in the four slots: length 37 fills them as
                // '0','0','3','7'.
                for (int i = 0; i < lenData.Length; i++)
                {
                    tempLenTab[i + (4 - lenData.Length)] = lenData.ToCharArray()[i];
                }

                byte[] byteLenTab = Conversions.CharArr2ByteArr(tempLenTab, tempLenTab.Length);

                tldField = new byte[data.Length + TLD_FIELD_MIN_LENGTH + 1];
                Array.Copy(tag, 0, tldField, 0, tag.Length);
                tldField[TLD_FIELD_MIN_LENGTH - 6] = US;
                // The four length digits go to indices 5 to 8, between the separators at 4 and 9.
                Array.Copy(byteLenTab, 0, tldField, TLD_FIELD_MIN_LENGTH - 5, TLD_FIELD_MIN_LENGTH / 2 - 1);
                tldField[TLD_FIELD_MIN_LENGTH - 1] = US;
                Array.Copy(data, 0, tldField, TLD_FIELD_MIN_LENGTH, data.Length);
                tldField[data.Length + TLD_FIELD_MIN_LENGTH] = RS;
            }
        }

        /// <summary>
        /// True only for equal lengths and equal bytes at each index; two empty arrays compare
        /// equal.
        /// </summary>
        private static bool IsEqualByteArrays(byte[] field1, byte[] field2)
        {
            bool returncode = true;

            if (field1.Length == field2.Length)
            {
                for (int i = 0; i < field1.Length; i++)
                {
                    if (field1[i] != field2[i])
                    {
                        returncode = false;
                        break;
                    }
                }
            }
            else
            {
                returncode = false;
            }

            return returncode;
        }

        /// <summary>
        /// True only for a terminal-status message whose data holds a well-formed reboot-tag field
        /// before any malformed one; the value found is not looked at.
        /// </summary>
        internal static bool IsTldTagTerminalReboot(DFS13SendDataMessage sendDataMessage)
        {
            bool returncode = false;
            byte[] tldTermRebootValue;

            var sendDataCode = sendDataMessage.GetSendDataCode();

            byte[] dataField;
            if (sendDataMessage.GetDataFieldInSendDataBuffer(out dataField))
            {
                switch (sendDataCode)
                {
                    case DFS13SendDataMessage.SendDataCode.TLD_TERM_STAT_FROM_ITU_TO_ECR:
                        if (GetTLDTag(TLD_TAG_TERMINAL_REBOOT, dataField, out tldTermRebootValue) == true)
                        {
                            returncode = true;
                        }
                        else
                        {
                            returncode = false;
                        }
                        break;
                    default:
                        returncode = false;
                        break;
                }
            }
            else
            {
                returncode = false;
            }
            return returncode;
        }

        /// <summary>
        /// Matches the REQUEST prefix 1920000000 or the COMMAND prefix 1&lt;20000000 from
        /// BuildGuiCmdSendDataFromTLD, then checks the first tag digit right after it. Data shorter
        /// than 11 characters makes Substring or the indexer throw.
        /// </summary>
        internal static bool IsBankModeSendDataTLDRequest(GuiCommand guiCmdSendData)
        {
            bool returncode = false;

            if (
                (guiCmdSendData.Data.Substring(0, TLD_FIELD_MIN_LENGTH) == "1920000000")
                ||
                (guiCmdSendData.Data.Substring(0, TLD_FIELD_MIN_LENGTH) == "1<20000000")
            )
            {
                if (
                    (guiCmdSendData.Data[TLD_FIELD_MIN_LENGTH] == '2')//Data component
                    ||
                    (guiCmdSendData.Data[TLD_FIELD_MIN_LENGTH] == '3')//Key component
                )
                {
                    returncode = true;
                }
            }

            return returncode;
        }

        /// <summary>
        /// For a REQUEST, a field that is exactly one of the two bare card-number tags maps to a
        /// fixed Data string with nothing appended; other requests and every COMMAND get the prefix
        /// plus the field as text. Other types return false, with the command created but Data
        /// unset.
        /// </summary>
        internal static bool BuildGuiCmdSendDataFromTLD(enType type, byte[] tldField, out GuiCommand guiCmdSendData)
        {
            bool returncode = true;

            guiCmdSendData = new GuiCommand(GuiCommand.enCommand.GUICMD_SENDDATA);

            if (type == enType.REQUEST)
            {
                if (IsEqualByteArrays(tldField, TLD_TAG_ENC_CARD_NO))
                {
                    guiCmdSendData.Data = "0820000000";
                }
                else if (IsEqualByteArrays(tldField, TLD_TAG_ENC_CARD_NO_AND_ISSUER))
                {
                    guiCmdSendData.Data = "0:200000000"; //_HERE_WE_HACK_SO_THAT_BANKSERVER_RECOGNIZED_THE_COMMAND
                }
                else
                {
                    guiCmdSendData.Data = "1920000000" + new string(Conversions.ByteArr2CharArr(tldField, tldField.Length));
                }
            }
            else if (type == enType.COMMAND)
            {
                guiCmdSendData.Data = "1<20000000" + new string(Conversions.ByteArr2CharArr(tldField, tldField.Length));
            }
            else
            {
                returncode = false;
            }

            return returncode;
        }
        #endregion

        /// <summary>
        /// Checks shape only. Accepted sizes are exactly 4, a bare tag allowed only for REQUEST, or
        /// 11 and more; sizes 0 to 3 and 5 to 10 fail. The first four bytes must be digits in every
        /// case.
        /// </summary>
        internal static bool ValidateTldField(enType type, byte[] tldField)
        {
            if (tldField.Length < TLD_FIELD_MIN_LENGTH / 2 - 1 || (tldField.Length > TLD_FIELD_MIN_LENGTH / 2 - 1 && tldField.Length < TLD_FIELD_MIN_LENGTH + 1))
            {
                return false;
            }

            for (int i = 0; i < TLD_FIELD_MIN_LENGTH / 2 - 1; i++)
            {
                if (IsInRange(tldField[i], 48, 57) == false)
                {
                    return false;
                }
            }

            if (tldField.Length == TLD_FIELD_MIN_LENGTH / 2 - 1)
            {
                if (type != enType.REQUEST)
                {
                    return false;
                }
            }
            else
            {
                // A full field needs US at indices 4 and 9 and four digits between them at 5 to 8.
                if ((tldField[TLD_FIELD_MIN_LENGTH / 2 - 1] != US) || (tldField[TLD_FIELD_MIN_LENGTH - 1] != US))
                {
                    return false;
                }

                for (int i = TLD_FIELD_MIN_LENGTH / 2; i < TLD_FIELD_MIN_LENGTH - 1; i++)
                {
                    if (IsInRange(tldField[i], 48, 57) == false)
                    {
                        return false;
                    }
                }

                int tldContentLength = tldField.Length - TLD_FIELD_MIN_LENGTH - 1;
                if (tldContentLength < 0 || tldContentLength > MAX_LENGTH_TLD_DATA)
                {
                    return false;
                }

                if (tldField[tldField.Length - 1] != RS)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the field at positionTLDField in three stages: tag, length and value. On success
        /// it fills the caller's arrays and the value length, and moves the position past the RS.
        /// tldTag needs room for four bytes and tldTagValue for the value. On failure it returns
        /// false, and the position may already have moved.
        /// </summary>
        private static bool GetNextTLDTag(byte[] tldBuffer, ref int positionTLDField, ref byte[] tldTag, ref byte[] tldTagValue, ref int tldTagValueLenght)
        {
            bool returncode = false;
            bool tldTagFound = false;

            // Four tag bytes and a US after them must lie inside the buffer.
            if ((positionTLDField < tldBuffer.Length - (TLD_FIELD_MIN_LENGTH / 2 - 1)) && (tldBuffer[positionTLDField + TLD_FIELD_MIN_LENGTH / 2 - 1] == US))
            {
                for (int i = 0; i < TLD_FIELD_MIN_LENGTH / 2 - 1; i++)
                {
                    tldTag[i] = tldBuffer[positionTLDField + i];
                }
                positionTLDField += (TLD_FIELD_MIN_LENGTH / 2 - 1 + 1);
                tldTagFound = true;
            }

            if (tldTagFound)
            {
                byte[] byteLenTab = new byte[TLD_FIELD_MIN_LENGTH / 2 - 1];

                // Four length bytes and a US follow; Convert.ToInt32 parses the digits, and text
                // it can't parse ends the walk through the catch instead of throwing.
                if ((positionTLDField + TLD_FIELD_MIN_LENGTH / 2 - 1 < tldBuffer.Length) && (tldBuffer[positionTLDField + TLD_FIELD_MIN_LENGTH / 2 - 1] == US))
                {
                    for (int i = 0; i < TLD_FIELD_MIN_LENGTH / 2 - 1; i++)
                    {
                        byteLenTab[i] = tldBuffer[positionTLDField + i];
                    }
                    positionTLDField += (TLD_FIELD_MIN_LENGTH / 2 - 1 + 1);

                    string strLenTab = new string(Conversions.ByteArr2CharArr(byteLenTab, byteLenTab.Length));

                    try
                    {
                        tldTagValueLenght = Convert.ToInt32(strLenTab);
                    }
                    catch (Exception)
                    {
                        tldTagFound = false;
                    }
                }
                else
                {
                    tldTagFound = false;
                }
            }

            if (tldTagFound)
            {
                // The value must end before the buffer does and be followed by RS at exactly the
                // stated length. Example: for 1016 US 0002 US OK RS the position is 10, 2 is less
                // than 13 - 10, and byte 12 is RS, so OK is read and the position becomes 13.
                if ((tldTagValueLenght >= 0) && (tldTagValueLenght < tldBuffer.Length - positionTLDField) && (tldBuffer[positionTLDField + tldTagValueLenght] == RS))
                {
                    for (int i = 0; i < tldTagValueLenght; i++)
                    {
                        tldTagValue[i] = tldBuffer[positionTLDField + i];
                    }
                    positionTLDField += (tldTagValueLenght + 1);

                    returncode = true;
                }
                else
                {
                    tldTagFound = false;
                }
            }

            return returncode;
        }

        /// <summary>
        /// Returns a copy, of exact length, of the first matching field's value. The walk ends at
        /// the buffer end or the first malformed field, so a match after one isn't found; then the
        /// result is false with a null value.
        /// </summary>
        public static bool GetTLDTag(byte[] wantedTldTag, byte[] tldBuffer, out byte[] wantedTldTagValue)
        {
            bool returncode = false;
            byte[] actualTldTag = new byte[TLD_FIELD_MIN_LENGTH / 2 - 1];
            // Sized to the whole buffer so any single value fits.
            byte[] actualTldTagValue = new byte[tldBuffer.Length];
            int actualTldTagValueLenght = 0;
            int positionTLDField = 0;

            wantedTldTagValue = null;

            while (GetNextTLDTag(tldBuffer, ref positionTLDField, ref actualTldTag, ref actualTldTagValue, ref actualTldTagValueLenght))
            {
                bool equalTags = true;
                for (int i = 0; i < TLD_FIELD_MIN_LENGTH / 2 - 1 && equalTags; i++)
                {
                    if (wantedTldTag[i] != actualTldTag[i])
                    {
                        equalTags = false;
                    }
                }

                if (equalTags)
                {
                    wantedTldTagValue = new byte[actualTldTagValueLenght];
                    for (int i = 0; i < actualTldTagValueLenght; i++)
                    {
                        wantedTldTagValue[i] = actualTldTagValue[i];
                    }
                    returncode = true;
                    break;
                }
            }

            return returncode;
        }
    }
}
