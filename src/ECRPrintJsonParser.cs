/*
 * Splits a JSON print request whose rows array is too long for one message into several chunks.
 * Each chunk is a complete print message with its own header, and each is turned into a
 * GuiCommand. renderECRPrintJsonMsg walks the rows once and keeps a running size, so a chunk is
 * sent before the next row would push it past maxMessageSize. A row too big even for an empty
 * chunk is cut by splitJsonPrintMsg into pieces, each sent alone. addJsonPrintMsgHeader wraps
 * every chunk and sets more to 1 on all but the final one. If any command fails to build, or an
 * oversized row cannot be cut, the whole call returns null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace FENSAREX.BAXI
{
    internal static class ECRPrintJsonParser
    {
        // 1. Define the constants for printmsg part
        public const string JSON_TAG_PRINT_MESSAGE = "printmsg";

        // 2. Define the constants for common print data
        private const string JSON_TAG_PRINT_REQUEST_ROWS = "rows";
        private const string JSON_TAG_PRINT_REQUEST_VERSION = "ver";
        private const string JSON_TAG_PRINT_REQUEST_TYPE = "type";
        
        // 3.1 Define the constants for print request data - print TEXT
        private const string JSON_TAG_PRINT_TEXT_REQUEST_DATA = "data";
        private const string JSON_TAG_PRINT_TEXT_REQUEST_FONT = "font";
        private const string JSON_TAG_PRINT_TEXT_REQUEST_WIDTH = "W";
        private const string JSON_TAG_PRINT_TEXT_REQUEST_ALIGNMENT = "align";
        private const string JSON_TAG_PRINT_TEXT_REQUEST_REVERSE = "reverse";
        private const string JSON_TAG_PRINT_TEXT_REQUEST_BLANKLINES = "blank";

        // 3.2 1D Barcode fields
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_SYMBOL = "symbol";
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_DATA = "data";

        private const string JSON_TAG_PRINT_BARCODE_REQUEST_1D_BAR_HEIGHT = "h";
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_1D_BAR_WIDTH = "w";
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_1D_DIRECTION = "dir";
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_1D_ALIGNMENT = "align";
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_1D_TEXT = "value";
        
        // 3.3 2D Barcode fields
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_2D_ROTATE = "rotate";
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_2D_SIZE = "size";
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_2D_MODE = "mode";

        // 3.4 Bitmap field names
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_BITMAP_DATA = "data";
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_BITMAP_X_COORDINATE = "x"; // Printout x-coordinate where image is to be placed, Integer.
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_BITMAP_Y_COORDINATE = "y"; // Printout y-coordinate where image is to be placed, Integer.
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_BITMAP_REVERSE = "reverse"; // True: Print image in reverse.
        private const string JSON_TAG_PRINT_BARCODE_REQUEST_BITMAP_MORE = "more"; // 1 = more image coming up

        // 4. Define the print response fields
        private const string JSON_TAG_PRINT_RESPONSE_STATUS = "status";
        private const string JSON_TAG_PRINT_RESPONSE_STATUS_TEXT = "statustext";

        // 5. Print more and version
        private const string JSON_ECR_PRINT_MORE_TAG = "\"more\":1";
        private const string JSON_PRINT_VERSION_NUMBER = "1.0";
        public const int JSON_ITU_PRINT_MAXIMUM_DATA_TOTAL_LENGTH = 2975;

        // 6. TX message tags
        private static readonly int JSON_ECR_PRINT_PLACEHOLDER_SIZE = ("{\"" + JSON_TAG_PRINT_MESSAGE + "\":{\"" + JSON_TAG_PRINT_REQUEST_VERSION + "\":\"" + JSON_PRINT_VERSION_NUMBER + "\",\"" + JSON_TAG_PRINT_REQUEST_ROWS + "\":[]}}").Length;
        /// <summary>
        /// 8 characters for the more field with value 1.
        /// </summary>
        private static readonly int JSON_ECR_PRINT_APPEND_MORE_TAG_SIZE = JSON_ECR_PRINT_MORE_TAG.Length;
        /// <summary>
        /// 9 characters for an empty data field, taken off the room left for data text when cutting
        /// a row.
        /// </summary>
        private static readonly int JSON_ECR_PRINT_DATA_TAG_SIZE = ("\"" + JSON_TAG_PRINT_BARCODE_REQUEST_DATA + "\":\"\"").Length;   // Common Tag
        /// <summary>
        /// 11 characters for an object holding only an empty type field, used to size every piece
        /// after the first.
        /// </summary>
        private static readonly int JSON_ECR_PRINT_TYPE_TAG_SIZE = ("{\"" + JSON_TAG_PRINT_REQUEST_TYPE + "\":\"\"}").Length;         // Common Tag
        private const int JSON_ECR_PRINT_COMMA_SIZE = 1;

        // NewMessageParse for seperated print request
        public static LinkedList<GuiCommand> renderECRPrintJsonMsg(string jsonString, String subFunction, int maxMessageSize)
        {
            System.Console.WriteLine("This is a large ECR print message and it needs to be splitted into serveral chunks and total length is: " + jsonString.Length);
            JObject printJson = JObject.Parse(jsonString);
            var rows = ((JObject)printJson[JSON_TAG_PRINT_MESSAGE])[JSON_TAG_PRINT_REQUEST_ROWS];
            var currentArray = new JArray();
            LinkedList < GuiCommand > splittedMsgList = new LinkedList<GuiCommand>();
            
            int totalArrayCount = ((JArray)rows).Count;
            // Starts at 45, the empty wrapper, and grows by each row's compact length plus 1 for
            // its comma. With maxMessageSize 1000, a first row fits if its length is at most 955.
            int arraryOffset = JSON_ECR_PRINT_PLACEHOLDER_SIZE + JSON_ECR_PRINT_APPEND_MORE_TAG_SIZE + JSON_ECR_PRINT_COMMA_SIZE;
            for(int i= 0; i< totalArrayCount; i++)
            {
                JObject item = (JObject)rows[i];
                int itemSize = item.ToString(Formatting.None).Length;
                // The row does not fit in the room left. Any rows already in the chunk are sent
                // first with more 1, and then the row is tried against an empty chunk.
                if (itemSize > (maxMessageSize - arraryOffset))
                {
                    // If with large size struct, go back to check
                    // Check whether arrray empty, need to create the new array
                    if (arraryOffset != (JSON_ECR_PRINT_PLACEHOLDER_SIZE + JSON_ECR_PRINT_APPEND_MORE_TAG_SIZE + JSON_ECR_PRINT_COMMA_SIZE)){
                        GuiCommand gui;
                        if (!JsonParser.BuildGuiCmdSendDataFromJson(addJsonPrintMsgHeader(currentArray, true).ToString(Formatting.None), subFunction, out gui))
                        {
                            return null;
                        }
                        splittedMsgList.AddLast(gui);
                        currentArray = new JArray();
                        arraryOffset = JSON_ECR_PRINT_PLACEHOLDER_SIZE + JSON_ECR_PRINT_APPEND_MORE_TAG_SIZE + JSON_ECR_PRINT_COMMA_SIZE; // Start Position
                    }

                    // Fits in a fresh chunk: added as usual, and sent at once only if it is the
                    // last row.
                    if (itemSize <= (maxMessageSize - arraryOffset))
                    {
                        currentArray.Add(item);
                        arraryOffset += itemSize + JSON_ECR_PRINT_COMMA_SIZE;
                        if (i == (totalArrayCount - 1))
                        {
                            GuiCommand gui;
                            if (!JsonParser.BuildGuiCmdSendDataFromJson(addJsonPrintMsgHeader(currentArray, false).ToString(Formatting.None), subFunction, out gui))
                            {
                                return null;
                            }
                            splittedMsgList.AddLast(gui);
                            currentArray = new JArray();
                            arraryOffset = JSON_ECR_PRINT_PLACEHOLDER_SIZE + JSON_ECR_PRINT_APPEND_MORE_TAG_SIZE + JSON_ECR_PRINT_COMMA_SIZE; // Start Position
                            System.Console.WriteLine("Num " + i + "has been added as a new message, offset: " + arraryOffset + ", item length: " + itemSize);
                        }
                        else
                        {
                            System.Console.WriteLine("Num " + i + "has been added and continue to add more items, offset: " + arraryOffset + ", item length: " + itemSize);
                        }
                    }
                    else
                    {
                        // For Bitmap and Barcode(no more than print message)
                        JArray newJsonArray;
                        // Even an empty chunk is too small. Only a row with a data property can be
                        // cut; any other row makes the call return null.
                        if (item["data"] != null)
                        {
                            newJsonArray = splitJsonPrintMsg(item, maxMessageSize);
                        }
                        else
                        {
                            return null;
                        }
                        if((null== newJsonArray) || (newJsonArray.Count <= 0))
                        {
                            return null;
                        }
                        int seperatedItemCount = 0;
                        // currentArray is empty here, because earlier rows were already sent, so
                        // each piece becomes its own message. Only the last piece of the last row
                        // gets more 0, and arraryOffset stays at its start value for the next row.
                        foreach(JObject piece in newJsonArray)
                        {
                            seperatedItemCount++;
                            currentArray.Add(piece);
                            
                            JObject finalResult;
                            if(i ==(totalArrayCount -1) && seperatedItemCount == newJsonArray.Count)
                            {
                                finalResult = addJsonPrintMsgHeader(currentArray, false);
                            }
                            else
                            {
                                finalResult = addJsonPrintMsgHeader(currentArray, true);
                            }

                            GuiCommand gui;
                            if (!JsonParser.BuildGuiCmdSendDataFromJson(finalResult.ToString(Formatting.None), subFunction, out gui))
                            {
                                return null;
                            }
                            splittedMsgList.AddLast(gui);
                            currentArray = new JArray();
                            System.Console.WriteLine("This part length is: " + finalResult.ToString(Formatting.None).Length);
                        }
                    }
                }
                else
                {
                    // If proper size still fit, try to fill the new array
                    currentArray.Add(item);
                    System.Console.WriteLine("Num " + i + " has been added, offset: " + arraryOffset + ", small item length: " + itemSize);
                    // The last row sends the chunk with more 0. Otherwise only the running size
                    // grows, and sending waits for a later row that does not fit or for the end.
                    if(i == (totalArrayCount - 1))
                    {
                        arraryOffset += itemSize;
                        JObject lastChunk = addJsonPrintMsgHeader(currentArray, false);
                        GuiCommand gui;
                        if (!JsonParser.BuildGuiCmdSendDataFromJson(lastChunk.ToString(Formatting.None), subFunction, out gui))
                        {
                            return null;
                        }

                        splittedMsgList.AddLast(gui);
                        currentArray = new JArray();
                        System.Console.WriteLine("This is last part and length is: " + lastChunk.ToString(Formatting.None).Length);
                    }
                    else
                    {
                        // Keep it as it is, and wait for next message
                        arraryOffset += itemSize + JSON_ECR_PRINT_COMMA_SIZE;
                    }
                }
            }

            return splittedMsgList;
            
        }

        
        /// <summary>
        /// Key order is ver, more, rows, the layout the 45-character start size in
        /// renderECRPrintJsonMsg matches.
        /// </summary>
        private static JObject addJsonPrintMsgHeader(JArray array , bool haveMoreMessage)
        {
            JObject dict = new JObject();
            dict.Add(JSON_TAG_PRINT_REQUEST_VERSION, JSON_PRINT_VERSION_NUMBER);
            dict.Add(JSON_TAG_PRINT_BARCODE_REQUEST_BITMAP_MORE, haveMoreMessage ? 1 : 0);
            dict.Add(JSON_TAG_PRINT_REQUEST_ROWS, array);
            return new JObject { { JSON_TAG_PRINT_MESSAGE, dict } };
        }

        /// <summary>
        /// Cuts one oversized row by its data text. The first piece keeps all the row's other
        /// fields plus the first slice. Each later piece holds only type, more when data remains,
        /// and the next slice. Returns null without data or type. Example: with maxMessageSize
        /// 1000, other fields measuring 100 and a 6-character type, the first slice is
        /// 1000-55-9-100 = 836 and each full later slice is 1000-55-11-6-9 = 919.
        /// </summary>
        private static JArray splitJsonPrintMsg(JObject dict, int maxMessageSize)
        {
            // 1. Get the struct size exceud the data need to be splitted
            var oldItem = (JObject)dict.DeepClone();
            oldItem.Remove("data");
            // ToString() with no arguments writes indented JSON, longer than the compact text
            // sent, so the first slice is sized with room to spare.
            int oldItemSize = oldItem.ToString().Length;

            string splitData;
            int dataLength;
            if (dict["data"] != null)
            {
                splitData = dict["data"].ToString();
                dataLength = splitData.Length;
            }
            else
            {
                return null;
            }

            string splitType;
            int typeLength;
            if (dict[JSON_TAG_PRINT_REQUEST_TYPE] != null)
            {
                splitType = dict[JSON_TAG_PRINT_REQUEST_TYPE].ToString();
                typeLength = splitType.Length;
            }
            else
            {
                return null;
            }

            int dataOffset = 0;
            // currentRecvLength should be decrease due to the type string length will append in type and data,
            // and each piece's header carries a "more" tag and its comma too
            int currentRecvLength = maxMessageSize - JSON_ECR_PRINT_PLACEHOLDER_SIZE - JSON_ECR_PRINT_APPEND_MORE_TAG_SIZE - JSON_ECR_PRINT_COMMA_SIZE - JSON_ECR_PRINT_DATA_TAG_SIZE - JSON_ECR_PRINT_COMMA_SIZE;

            // True for any non-empty data, so the first piece is marked more 1, and its room
            // shrinks by 9 for that tag and its comma.
            if (dataOffset < dataLength)
            {
                oldItem.Add(JSON_TAG_PRINT_BARCODE_REQUEST_BITMAP_MORE, 1);
                currentRecvLength = currentRecvLength - JSON_ECR_PRINT_COMMA_SIZE - JSON_ECR_PRINT_APPEND_MORE_TAG_SIZE;
            }

            // 2. Get the first splitted part
            int seperatedSize = currentRecvLength - oldItemSize;
            // The room left after the other fields, or all the data if that is less.
            int dataSplit = (dataLength - dataOffset) > seperatedSize ? seperatedSize : (dataLength - dataOffset);
            
            JArray pieces = new JArray();
            oldItem.Add("data", splitData.Substring(dataOffset, dataSplit));
            dataOffset += dataSplit;
            pieces.Add(oldItem);

            // 3. Get the left splitted item
            while (dataOffset < dataLength)
            {
                // Each later piece starts from the full room again, less an object holding the
                // type and the type text itself.
                JObject dictNew = new JObject();
                currentRecvLength = maxMessageSize - JSON_ECR_PRINT_PLACEHOLDER_SIZE - JSON_ECR_PRINT_APPEND_MORE_TAG_SIZE - JSON_ECR_PRINT_COMMA_SIZE - JSON_ECR_PRINT_DATA_TAG_SIZE - JSON_ECR_PRINT_COMMA_SIZE;
                dictNew.Add(JSON_TAG_PRINT_REQUEST_TYPE, splitType);
                currentRecvLength = currentRecvLength - JSON_ECR_PRINT_TYPE_TAG_SIZE - typeLength;

                dataSplit = ((dataLength - dataOffset) > currentRecvLength) ? currentRecvLength : (dataLength - dataOffset);
                // Data remains past this slice, so the piece gets more 1 and the slice shrinks by
                // 9 to fit the tag and its comma; the final piece has no more field.
                if ((dataLength - dataOffset) > dataSplit)
                {
                    dictNew.Add(JSON_TAG_PRINT_BARCODE_REQUEST_BITMAP_MORE, 1);
                    dataSplit = dataSplit - JSON_ECR_PRINT_APPEND_MORE_TAG_SIZE - JSON_ECR_PRINT_COMMA_SIZE;
                }

                dictNew.Add("data", splitData.Substring(dataOffset, dataSplit));
                dataOffset += dataSplit;
                pieces.Add(dictNew);
            }

            return pieces;
        }
    }
}
