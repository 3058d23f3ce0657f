/*
 * Tachograph-card commands built on the PSSC CardReader: connecting, selecting the tachograph
 * application, PIN and PUK checks, and reading, writing and signing card files. Each method sends
 * APDUs through Transmit and turns any status word other than 0x9000 into a
 * TachoCardReaderException with a Russian message. The public file operations always select the
 * file first, because the read, update, hash and signature commands act on the currently selected
 * file. The file id passed to the inner helpers is used only in error messages.
 */
using TorteVo.PSSC;
using System;

namespace TorteVo
{
    public class TachoCardReader : CardReader
    {
        /// <summary>
        /// Used only to name the application in error messages; the bytes sent to the card are in
        /// appNamePayLoad.
        /// </summary>
        private static readonly String tachoAppName = "TACHO";

        /// <summary>
        /// Data field of the SELECT-by-name command built in SelectTachographApp.
        /// </summary>
        private static readonly Byte[] appNamePayLoad = {
            0x06,0xFF,0x54,0x41,0x43,0x48,0x4F
        };

        public TachoCardReader(SCardContext sCardContext)
            : base(sCardContext)
        {

        }

        public void Connect(String readerName)
        {
            // Exclusive sharing keeps other processes off the card for the session; either T=0 or
            // T=1 may be negotiated.
            Connect(readerName, SCardShareMode.Exclusive, SCardProtocol.T0T1);
        }

        public void Verify(String pin)
        {
            // ApduRequestFactory.Verify wraps the PIN; only status 0x9000 counts as success, and
            // every other status throws.
            ApduResponse response = Transmit(ApduRequestFactory.Verify(pin), 0x100);

            // Status 63Cx means a wrong PIN, with x the tries left: 0x63C2 gives 0x63C2 - 0x63C0 =
            // 2. This span is checked before the switch because it covers sixteen codes rather
            // than one value.
            if (response.Result >= 0x63C0 && response.Result <= 0x63CF)
            {
                int cnt = response.Result - 0x63C0;

                throw new TachoCardReaderException(String.Format("Не верный PIN код. Количество оставшихся попыток: {0}.", cnt), response);
            }

            switch (response.Result)
            {
                case 0x9000:
                    break;
                // The codes below each map to a fixed message; the code is formatted in decimal,
                // so 0x6983 appears as 27011.
                case 0x6A88:
                    throw new TachoCardReaderException(String.Format("Данные для проверки PIN кода не найдены. Код ошибки: {0}.", response.Result), response);
                case 0x6983:
                    throw new TachoCardReaderException(String.Format("Данные для проверки PIN кода заблокированы. Код ошибки: {0}.", response.Result), response);
                // 0x6400 and 0x6581 are treated alike as corrupted reference data.
                case 0x6400:
                case 0x6581:
                    throw new TachoCardReaderException(String.Format("Исходные данные для проверки PIN кода повреждены. Код ошибки: {0}.", response.Result), response);
                default:
                    throw new TachoCardReaderException(String.Format("Ошибка проверки PIN кода. Код ошибки: {0}.", response.Result), response);
            }
        }

        /// <summary>
        /// Same status handling as Verify, applied to the unblock command. Here 63Cx counts the
        /// remaining PUK tries.
        /// </summary>
        internal void Unblock(String pun, String pin)
        {
            // ApduRequestFactory.Unblock puts both codes into one request.
            ApduResponse response = Transmit(ApduRequestFactory.Unblock(pun, pin), 0x100);

            // As in Verify, 0x63C0..0x63CF gives the tries left, so 0x63C0 means none remain.
            if (response.Result >= 0x63C0 && response.Result <= 0x63CF)
            {
                int cnt = response.Result - 0x63C0;

                throw new TachoCardReaderException(String.Format("Не верный PUK код. Количество оставшихся попыток: {0}.", cnt), response);
            }

            switch (response.Result)
            {
                case 0x9000:
                    break;
                case 0x6A88:
                    throw new TachoCardReaderException(String.Format("Данные для проверки PUK кода не найдены. Код ошибки: {0}.", response.Result), response);
                case 0x6983:
                    throw new TachoCardReaderException(String.Format("Данные для проверки PUK кода заблокированы. Код ошибки: {0}.", response.Result), response);
                case 0x6400:
                case 0x6581:
                    throw new TachoCardReaderException(String.Format("Исходные данные для проверки PUK кода повреждены. Код ошибки: {0}.", response.Result), response);
                default:
                    throw new TachoCardReaderException(String.Format("Ошибка проверки PUK кода. Код ошибки: {0}.", response.Result), response);
            }
        }

        public void SelectTachographApp()
        {
            // SELECT (INS 0xA4) with P1 0x04 selects by name as in ISO 7816-4, and P2 0x0C asks
            // for no response data.
            var request = new ApduRequest(ApduRequestFactory.DefaultCLA, //CLA
                0xA4, //INS
                0x04, //P1
                0x0C, //P2
                appNamePayLoad);

            ApduResponse response = Transmit(request, 0x100);

            switch (response.Result)
            {
                case 0x9000:
                    break;
                case 0x6A82:
                    // These exceptions carry no response object, unlike those in Verify and
                    // SelectFile, so only the text is available.
                    throw new TachoCardReaderException(String.Format("Приложение '{0}' не найдено. Код ошибки: {1}", tachoAppName, response.Result));
                case 0x6400:
                case 0x6581:
                    throw new TachoCardReaderException(String.Format("Приложение '{0}' считается поврежденным (в атрибутах файла обнаружена ошибка целостности). Код ошибки: {1}", tachoAppName, response.Result));
                default:
                    throw new TachoCardReaderException(String.Format("Ошибка выбора приложения '{0}'. Код ошибки: {1}", tachoAppName, response.Result));
            }
        }

        public void UpdateFile(SmartCardFileInfo smartCardFileInfo, byte[] fileData, int offSet = 0)
        {
            // Selection must come before the update, because UPDATE BINARY carries only an offset
            // and data, not a file id.
            SelectFile(smartCardFileInfo.Id);
            UpdateFileInner(smartCardFileInfo.Id, fileData, offSet);
        }

        public byte[] ReadFile(SmartCardFileInfo smartCardFileInfo, int offSet = 0)
        {
            SelectFile(smartCardFileInfo.Id);
            // Reads Size bytes of the file starting at offSet; the result is always exactly Size
            // long.
            return ReadFileInner(smartCardFileInfo.Id, smartCardFileInfo.Size, offSet);
        }

        /// <summary>
        /// Returns the card's signature over the hash of the file, not the file data itself. The
        /// three commands must run in this order, because the hash acts on the current selection
        /// and the signature acts on that hash.
        /// </summary>
        public byte[] ReadFileSign(SmartCardFileInfo smartCardFileInfo)
        {
            SelectFile(smartCardFileInfo.Id);
            PerformFileHash(smartCardFileInfo.Id);
            return ComputeDigitalSignature(smartCardFileInfo.Id);
        }

        private void SelectFile(TachoCardFiles smartCardFile)
        {
            // The enum value, cast to UInt16, is the two-byte file identifier sent in SELECT.
            ApduResponse response = Transmit(ApduRequestFactory.SelectFile((UInt16)smartCardFile), 0x100);

            switch (response.Result)
            {
                case 0x9000:
                    break;
                case 0x6A82:
                    throw new TachoCardReaderException(String.Format("Файл карты с {0} не найден. Код ошибки: {1}.", smartCardFile, response.Result), response);
                case 0x6400:
                case 0x6581:
                    throw new TachoCardReaderException(String.Format("Файл карты {0} считается поврежденным (в атрибутах файла обнаружена ошибка целостности). Код ошибки: {1}.", smartCardFile, response.Result), response);
                default:
                    throw new TachoCardReaderException(String.Format("Ошибка выбора файла {0}. Код ошибки: {1}.", smartCardFile, response.Result), response);
            }
        }

        private void UpdateFileInner(TachoCardFiles smartCardFile, byte[] fileData, int offSet)
        {
            // Writes all of fileData in one command starting at offSet; unlike ReadFileInner,
            // there is no chunking here.
            ApduResponse response = Transmit(ApduRequestFactory.UpdateBinary(offSet, fileData), 2);

            switch (response.Result)
            {
                case 0x9000:
                    break;
                case 0x6986:
                    throw new TachoCardReaderException(String.Format("Файл с {0}[{1:x4}] приложения '{2}' не выбран. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                case 0x6982:
                    throw new TachoCardReaderException(String.Format("Параметры контроля доступа к файлу {0}[{1:x4}] приложения '{2}' не удовлетворены. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                case 0x6B00:
                    throw new TachoCardReaderException(String.Format("Сдвиг не соответствует размеру EF (Сдвиг > размера EF) для файла {0}[{1:x4}] приложения '{2}'. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                case 0x6281:
                    throw new TachoCardReaderException(String.Format("В записанных данных обнаружена ошибка целостности для файла {0}[{1:x4}] приложения '{2}'. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                case 0x6400:
                case 0x6581:
                    throw new TachoCardReaderException(String.Format("В атрибутах файла {0}[{1:x4}] приложения '{2}' обнаружена ошибка целостности, карта считает, что файл поврежден и не может быть восстановлен. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                default:
                    // Only this default formats the code in hex ({3:X}); the other messages show
                    // it in decimal.
                    throw new TachoCardReaderException(String.Format("Ошибка чтения файла {0}[{1:x4}] приложения '{2}'. Код ошибки: {3:X}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
            }
        }


        /// <summary>
        /// rawDataSize comes from SmartCardFileInfo.Size, so the file is always read to its
        /// declared size, whatever its content.
        /// </summary>
        private byte[] ReadFileInner(TachoCardFiles smartCardFile, int rawDataSize, int offSet)
        {
            // Zero-initialised buffer of the full file size; each chunk is copied into it at
            // readOffSet.
            byte[] fullRawData = new byte[rawDataSize];

            int bytesToRead = rawDataSize;
            int readOffSet = 0;

            // The loop ends when bytesToRead reaches 0; a rawDataSize of 0 returns an empty array
            // without sending any command.
            while (0 < bytesToRead)
            {
                // Chunks are capped at 0x7E (126) bytes, so a 300-byte file is read as 126 bytes
                // at 0, 126 at 126 and 48 at 252.
                Byte bytesToReadByte = (Byte)(0x7E <= bytesToRead ? 0x7E : bytesToRead); // обойти ограничение максимальной длины пакета для PSSC в CLM4.41 и больше.

                // offSet shifts every chunk, so the card is asked for bytes starting at offSet +
                // readOffSet.
                ApduResponse response = Transmit(ApduRequestFactory.ReadBinary(readOffSet + offSet, bytesToReadByte), bytesToReadByte);

                switch (response.Result)
                {
                    case 0x9000:
                        break;
                    case 0x6986:
                        throw new TachoCardReaderException(String.Format("Файл с {0}[{1:x4}] приложения '{2}' не выбран. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                    case 0x6982:
                        throw new TachoCardReaderException(String.Format("Параметры контроля доступа к файлу {0}[{1:x4}] приложения '{2}' не удовлетворены. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                    case 0x6B00:
                        throw new TachoCardReaderException(String.Format("Сдвиг не соответствует размеру EF (Сдвиг > размера EF) для файла {0}[{1:x4}] приложения '{2}'. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                    case 0x6281:
                        throw new TachoCardReaderException(String.Format("В записанных данных обнаружена ошибка целостности для файла {0}[{1:x4}] приложения '{2}'. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                    case 0x6400:
                    case 0x6581:
                        throw new TachoCardReaderException(String.Format("В атрибутах файла {0}[{1:x4}] приложения '{2}' обнаружена ошибка целостности, карта считает, что файл поврежден и не может быть восстановлен. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                    default:
                        throw new TachoCardReaderException(String.Format("Ошибка чтения файла {0}[{1:x4}] приложения '{2}'. Код ошибки: {3:X}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                }

                // Copies however many bytes the card returned, but the loop still advances by the
                // requested count, so a short reply leaves zeros in the buffer.
                Array.Copy(response.Data, 0, fullRawData, readOffSet, response.Data.Length);

                if (readOffSet + bytesToReadByte > rawDataSize)
                {
                    bytesToRead = rawDataSize - readOffSet;
                }
                else
                {
                    readOffSet += bytesToReadByte;
                    bytesToRead -= bytesToReadByte;
                }
            }

            return fullRawData;
        }

        private void PerformFileHash(TachoCardFiles smartCardFile)
        {
            // No file id is sent; the card hashes the file that ReadFileSign selected just before.
            ApduResponse response = Transmit(ApduRequestFactory.PerformHash(), 2);

            switch (response.Result)
            {
                // Success returns here; any status not matched by these cases falls through to the
                // throw after the switch.
                case 0x9000:
                    return;
                case 0x6400:
                case 0x6581:
                    throw new TachoCardReaderException(String.Format(("Файл {0}[{1:x4}] приложения '{2}' считается поврежденным (ошибки в атрибутах файла или целостности записанных данных). Код ошибки: {3}"), smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                case 0x6985:
                    throw new TachoCardReaderException(String.Format("Приложение не выбрано. Код ошибки: {0}", response.Result));
                case 0x6986:
                    throw new TachoCardReaderException(String.Format(("Файл {0}[{1:x4}] приложения '{2}' не является транспарентным файлом. Код ошибки: {3}"), smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
            }

            throw new TachoCardReaderException(String.Format("Ошибка выбора приложения с AID[{0}]. Код ошибки: {1}", smartCardFile, response.Result));
        }

        /// <summary>
        /// Asks the card to sign the hash left by PerformFileHash and returns the signature bytes
        /// on 0x9000.
        /// </summary>
        private Byte[] ComputeDigitalSignature(TachoCardFiles smartCardFile)
        {
            var signature = new Byte[128 + 2];//Data + two byte result code
            var bytesToReceive = signature.Length;

            // The signature array and its length are passed to Transmit together with a request
            // built with 0x40; on success, response.Data is what the caller receives.
            ApduResponse response = Transmit(ApduRequestFactory.ComputeDigitalSignature(0x40), signature, bytesToReceive);

            switch (response.Result)
            {
                case 0x9000:
                    return response.Data;
                case 0x6400:
                case 0x6581:
                    throw new TachoCardReaderException(String.Format("Закрытый ключ файла {0}[{1:x4}] приложения '{2}' считается поврежденным. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                case 0x6982:
                    throw new TachoCardReaderException(String.Format("Файл {0}[{1:x4}] приложения '{2}' не выполнено условие использования закрытого ключа карты. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
                default:
                    throw new TachoCardReaderException(String.Format("Ошибка расчета цифровой подписи. Файл {0}[{1:x4}] приложение '{2}'. Код ошибки: {3}", smartCardFile, (ushort)smartCardFile, tachoAppName, response.Result));
            }
        }
    }
}
