/*
 * Turns one framed text message into a Message: it checks the framing and a four-hex-digit
 * checksum, reads six comma-separated header fields, then splits the body into entity and
 * parameter groups. Any failure along the way is caught inside ParseNew, logged and handed to a
 * fresh TmParser, and the partly filled Message is still returned. Callers run ParseNew first and
 * then read HasError or Errors, which reflect only the latest call because each call replaces the
 * TmParser.
 */
using Zennelia.Server.Libr;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennelia.CmdBuilder
{
    public class AntlrParser : IParser
    {
        private static readonly log4net.ILog Log
             = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private TmParser _parser;

        /// <summary>
        /// Before any ParseNew call there is no TmParser, so a new empty list is returned instead
        /// of null and HasError reads false.
        /// </summary>
        public IList<string> Errors
        {
            get
            {
                if (_parser != null)
                {
                    return _parser.Errors;
                }
                IList<string> lst = new List<string>();
                return lst;
            }
        }

        public bool HasError
        {
            get { return Errors.Count != 0; }
        }

        /// <summary>
        /// Bad input does not make this throw, because every exception in the body lands in the
        /// catch below. Original is set before any check, so even a rejected message keeps its raw
        /// text.
        /// </summary>
        public Message ParseNew(string message)
        {
            _parser = new TmParser();
            Message msg = new Message();
            msg.Original = message;
            try
            {
                if (message.Length < 45)
                {
                    throw new Exception("Длина сообщения слишком мала!");
                }
                int stxPos = message.IndexOf('\u0002');
                int etxPos = message.IndexOf('\u0003');
                // Both control characters must be present with STX before ETX; anything after ETX
                // is cut off so that ETX becomes the last character.
                if (stxPos > -1 && etxPos > 0 && stxPos<etxPos)
                {
                    if (etxPos!= message.Length-1)
                    {
                        message = message.Substring(0, etxPos + 1);
                    }

                    //удаляем разделитель и ETX
                    message = message.Remove(message.Length - 2, 2);
                    //проверяем контрольную сумму
                    string receivedCrc = message.Substring(message.Length - 4);
                    // The last four characters before the comma and ETX are the checksum in hex. A
                    // non-hex value throws here and is caught below.
                    ushort recvCrc = ushort.Parse(receivedCrc, System.Globalization.NumberStyles.AllowHexSpecifier);
                    message = message.Remove(message.Length - 4, 4);
                    {
                        ushort crcCalc = Crc16.CalculateCrc16(message);
                        Log.DebugFormat("recvcrc={0} crcCalc={1}", recvCrc, crcCalc);
                        if (recvCrc != crcCalc)
                        {
                            throw new Exception("Ошибка CRC!");
                        }
                    }
                    //удаляем stx+пустая строка
                    message = System.Text.RegularExpressions.Regex.Replace(message, @"[\r\n\s]+", "").Remove(0, 2);

                    //разбираем заголовок
                    string[] lst = message.Split(',');
                    // By this point all whitespace has been stripped and the first two characters
                    // dropped. The header is the first six comma fields: source, a number, date,
                    // time, firmware version and protocol version.
                    if (lst.Count() < 6)
                    {
                        throw new Exception("Неверный формат сообщения (lst.Count() < 6)!");
                    }
                    string src = lst[0];
                    int pn = int.Parse(lst[1]);
                    // Current local time is kept as the fallback when the date field is the
                    // all-zero placeholder.
                    DateTime dt = System.DateTime.Now;
                    if (lst[2]=="00.00.0")
                    {
                        Log.ErrorFormat("!!!!! Неверный формат дата/время [{0}] !!!!!", lst[2] + " " + lst[3]);
                    }
                    else
                    {
                        // The date is written as dd.MM.yyyy, so it is read with the program's
                        // ru-RU culture whatever the machine settings.
                        dt = DateTime.Parse(lst[2] + " " + lst[3], System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
                    }
                    string firmVersion = lst[4];
                    string protocolVersion = lst[5];
                    msg.Header = new Header(src, pn, dt, firmVersion, protocolVersion);

                    // The whole stripped message is split again on ">>", so the first chunk also
                    // starts with the header text. Any chunk is processed only if it splits into
                    // at least two '>' pieces.
                    msg.Parameters = new ParameterList();
                    //разбираем параметры
                    lst = message.Split(new string[] { ">>" },
                        StringSplitOptions.RemoveEmptyEntries);
                    foreach (string entityStr in lst)
                    {
                        //разбить [entityStr]  строку на элементы по >
                        string[] entityParams = entityStr.Split(new char[] { '>' },
                            StringSplitOptions.RemoveEmptyEntries);
                        if (entityParams.Count() >= 2)
                        {
                            //              0       1       2           3
                            //entityParams[i] [word,word][word,word][word,word]...
                            string[] baseParams = entityParams[0].Split(new char[] { ',' },
                                StringSplitOptions.RemoveEmptyEntries);
                            // The first piece names the entity by its first two comma fields. A
                            // missing or non-numeric field throws, which aborts the rest of the
                            // parse but keeps the parameters already added.
                            short entityType = short.Parse(baseParams[0]);
                            short entityName = short.Parse(baseParams[1]);

                            //разбить параметры
                            for (int i = 1; i < entityParams.Count(); i++)
                            {
                                string[] processParameters = entityParams[i].Split(new char[] { ',' },
                                    StringSplitOptions.RemoveEmptyEntries);
                                // Pieces that have a type and a name but no values add nothing.
                                if (processParameters.Count() >= 2)
                                {
                                    short prmType = short.Parse(processParameters[0]);
                                    short prmName = short.Parse(processParameters[1]);

                                    // Each value gets a zero-based position within its parameter
                                    // piece. Example: piece "3,4,a,b" under entity "1,2" yields
                                    // two Parameters (1,2,3,4), one at place 0 with value "a" and
                                    // one at place 1 with value "b".
                                    int ppl = 0;
                                    for (int j = 2; j < processParameters.Count(); j++)
                                    {
                                        string item = processParameters[j];
                                        if (item.Length>0)
                                        {
                                        Parameter prm = new Parameter()
                                        {
                                            EType = entityType,
                                            EName = entityName,
                                            PType = prmType,
                                            PName = prmName,
                                            ProtocolPlace = (short)ppl++,
                                            Value = processParameters[j]
                                        };
                                        msg.Parameters.Add(prm);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    {
                        // Reached only if every step above succeeded, so a failed parse leaves Crc
                        // unset here.
                        msg.Crc = Crc16.Parse(receivedCrc);
                    }
                }
                else
                {
                    throw new Exception("Неверный формат сообщения (stx|etx)!");
                }
            }
            catch (Exception exc)
            {
                // If the failure came after trimming began, this logs the message as trimmed so
                // far, not the original.
                Log.ErrorFormat(" Ошибка при парсинге сообщения\n{0}\nException:\n[{1}] длина={2}", message, exc, message.Length);

                if (_parser != null)
                {
                    _parser.SimpleReportError(exc);
                }
            }
            return msg;
        }
    }
}
