using System.Text;

using Newtonsoft.Json.Linq;

namespace FENSAREX.BAXI
{
    class JsonParser
    {
        /// <summary>
        /// Same layout as the TLD requests. A two-character subFunction plus 20000000 makes the
        /// 10-character prefix, so 1&gt; gives the 1&gt;20000000 that IsBankModeSendDataJsonRequest
        /// looks for.
        /// </summary>
        internal static bool BuildGuiCmdSendDataFromJson(string jsonString, string subFunction, out GuiCommand guiCmdSendData)
        {
            bool returncode = true;
            //DOING SAME THING AS TLD REQUEST IS DONE A GuiCommand IS BUILD FROM VALUES IN TLD. HAS TO BE SUBFUNCTION to be recognized as TLD.
            guiCmdSendData = new GuiCommand(GuiCommand.enCommand.GUICMD_SENDDATA);
            guiCmdSendData.Data = subFunction  + "20000000" + jsonString;

            return returncode;
        }

        internal static bool CreateJsonStringFromReceivedSendData(DFS13SendDataMessage sendDataMessage, out string jsonAsString)
        {
            bool returncode = true;

            jsonAsString = "";

            var sendDataCode = sendDataMessage.GetSendDataCode();

            byte[] dataField;
            if (sendDataMessage.GetDataFieldInSendDataBuffer(out dataField))
            {
                // JSON should be sent as is, if correct so that it would be recognized as JSON.
                if(sendDataCode == DFS13SendDataMessage.SendDataCode.JSON_RESPONSE_FROM_ITU_TO_ECR ||
                    sendDataCode == DFS13SendDataMessage.SendDataCode.JSON_REQUEST_PIN_BYPASS)
                {
                    // Decoded as the terminal's other text, so bytes above 0x7F keep their characters.
                    jsonAsString = new string(Conversions.ByteArr2CharArr(dataField, dataField.Length));
                }
                else
                {
                    returncode = false;
                }
            }
            else
            {
                returncode = false;
            }

            return returncode;
        }

        internal static bool IsBankModeSendDataJsonRequest(GuiCommand guiCmdSendData)
        {
            // Data must be at least 10 characters long, or Substring throws.
            if (guiCmdSendData.Data.Substring(0, 10) == "1>20000000")// JSON
            {
                return true;
            }
            return false;
        }

        internal static bool ValidateJson(string jsonString)
        {
            return true;
        }
    }
}
