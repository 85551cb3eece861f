using System;
using System.IO;
using System.Reflection;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using log4net;

namespace TmControl.Bll.Zip
{
    /// <summary>
    /// Провайдер для запаковки/распаковки архивов
    /// </summary>
    public static class Zip
    {
        private static readonly ILog Log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Схлопывание архива с одним файлом
        /// </summary>
        /// <param name="bytes">Массив байт файла</param>
        /// <param name="filename">Имя файла</param>
        /// <param name="level">Уровень компрессии</param>
        /// <param name="password">Пароль, если нужен</param>
        /// <returns></returns>
        public static byte[] DoSingleArhive(byte[] bytes, string filename, int level = 5,string password="")
        {
            // The output stream is read after the zip stream is closed, so it stays outside the
            // try block and is never closed by it.
            var memoryStreamOut = new MemoryStream();
            try
            {
                var zipStream = new ZipOutputStream(memoryStreamOut);
                zipStream.SetLevel(level);

                // A null or empty password produces an unencrypted archive.
                if (!string.IsNullOrEmpty(password))
                    zipStream.Password = password;

                // Size is set before the entry is written, so the entry header already carries the
                // uncompressed length.
                var newEntry = new ZipEntry(ZipEntry.CleanName(filename))
                {
                    DateTime = DateTime.Now,
                    Size = bytes.Length
                };
                zipStream.PutNextEntry(newEntry);

                // The buffer is the input length plus 1024, so empty input still gets a non-empty
                // buffer; 10 input bytes give 1034.
                var buffer = new byte[bytes.Length + 1024];
                using (var memoryStreamIn = new MemoryStream(bytes))
                {
                    StreamUtils.Copy(memoryStreamIn, zipStream, buffer);
                }
                zipStream.CloseEntry();

                zipStream.IsStreamOwner = false; // False stops the Close also Closing the underlying stream.
                zipStream.Close();          
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so the caller still receives the original exception.
                Log.Error("Error in DoSingleArhive.", ex);
                throw;
            }

            memoryStreamOut.Position = 0;
            return memoryStreamOut.ToArray();            
        }

        /// <summary>
        /// Only the first entry is extracted. An empty array is returned when the archive has no
        /// entry or the entry's recorded size is not positive.
        /// </summary>
        public static byte[] DoSingleUnZip(byte[] bytes, string password = "")
        {
            var result = new byte[0];       
         
            using (var memoryStreamOut = new MemoryStream(bytes))
            using (var zipStream = new ZipInputStream(memoryStreamOut))
            {
                if (!string.IsNullOrEmpty(password))
                    zipStream.Password = password;

                // Get the first entry in the zip file.
                var entry = zipStream.GetNextEntry();
                if (entry != null && entry.Size > 0)
                {
                    // At this stage there is guaranteed to be at least 1 file in the zip.  
                    var buffer = new byte[bytes.Length];
                    using (var memoryStreamIn = new MemoryStream())
                    {
                        StreamUtils.Copy(zipStream, memoryStreamIn, buffer);

                        result = memoryStreamIn.ToArray();
                    }
                }
            }

            return result;
        }
    }
}
