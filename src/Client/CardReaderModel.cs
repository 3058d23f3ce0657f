/*
 * Reads a tachograph smart card on a background task, stores its elementary files in a .ddd
 * archive, then saves an XML description beside it. BeginWrite starts DoWriteCard. WriteCard
 * identifies the card type and hands off to one Write*Card sequence, which passes each file
 * through WriteCardFile (content) or WriteCardFileAndSign (content plus signature). Card metadata
 * properties are filled as identification files are parsed, and each change raises Changed.
 * Progress and outcome go to the two handlers given to BeginWrite, which stay set until the
 * continuation DisposeWriteCard clears them and sets WriteCompleted. BeginCancelRead signals the
 * shared token, which is checked before each archived card file.
 */
using TorteVo.Atlas;
using TorteVo.Atlas.EF;
using TorteVo.PSSC;
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TorteVo.Client
{
    internal class CardReaderModel
    {
        #region Members

        private readonly String dataDir;
        private readonly ASN_1_Converter converter;
        private readonly TachoCardReader reader;
        /// <summary>
        /// Set by BeginWrite and cleared by DisposeWriteCard; OnFileRead calls it without a null
        /// check, so progress can only be reported while a write run is active.
        /// </summary>
        private Action<String> fileWrittenHandler;
        /// <summary>
        /// Receives a success flag and the messages to show; DoWriteCard calls it once on the
        /// success, cancel and CardReaderException paths, before the continuation clears it.
        /// </summary>
        private Action<Boolean, String[]> writeCompletedHandler;
        /// <summary>
        /// Token source shared by the worker and DoCancelRead; WriteCardFile polls it before each
        /// file is read.
        /// </summary>
        private CancellationTokenSource writeCt;
        /// <summary>
        /// Holds the task returned by ContinueWith, not the DoWriteCard task itself, so waiting on
        /// it also waits for DisposeWriteCard to finish.
        /// </summary>
        private Task writeTask;
        
        #endregion

        #region Constructors
        
        public CardReaderModel(TachoCardReader reader, String dataDir, ASN_1_Converter converter)
        {
            Contract.Assert(!Object.ReferenceEquals(reader, null));
            Contract.Assert(!String.IsNullOrWhiteSpace(dataDir));
            Contract.Assert(!Object.ReferenceEquals(converter, null));

            this.reader = reader;
            this.dataDir = dataDir;
            this.converter = converter;
            // Initial title, shown until WriteCard replaces it with the card type name.
            Title = "Чтение карты";
        }
        
        #endregion

        #region Properties

        public event Action Changed;

        protected virtual void OnChanged()
        {
            // Copying the delegate to a local means a subscriber removed on another thread between
            // the null check and the call cannot cause a null invocation; during a write this is
            // raised on the worker thread, so subscribers run there.
            Action onChanged = Changed;
            if (Object.ReferenceEquals(onChanged, null))
                return;

            onChanged.Invoke();
        }

        public String Title 
        { 
            get; 
            private set; 
        }

        public String TypeOfTachographCard 
        { 
            get; 
            private set; 
        }

        public String CardNumber 
        { 
            get; 
            private set; 
        }

        public DateTime CardExpiryDate
        {
            get;
            private set;
        }

        public String Holder
        {
            get;
            private set;
        }

        /// <summary>
        /// Number of card files expected, for progress display; WriteCard sets a provisional 3 and
        /// each card type replaces it with its own fixed count once identified.
        /// </summary>
        public Int32 FileCount
        {
            get;
            private set;
        }

        /// <summary>
        /// Full path of the .ddd archive, set at the start of DoWriteCard before any card access
        /// and kept even when the read is cancelled or fails.
        /// </summary>
        public String DDDFileName
        {
            get;
            private set;
        }

        /// <summary>
        /// Assigned only in DisposeWriteCard and never reset, so a model instance handles a single
        /// write run.
        /// </summary>
        public Boolean WriteCompleted
        {
            get;
            private set;
        }
        
        #endregion

        #region Methods

        /// <summary>
        /// Starts the background read and returns at once; both handlers are later called from the
        /// worker thread, not the caller's.
        /// </summary>
        public void BeginWrite(Action<String> fileWrittenHandler, Action<Boolean, String[]> writeCompletedHandler)
        {
            Contract.Assert(!Object.ReferenceEquals(fileWrittenHandler, null));
            Contract.Assert(!Object.ReferenceEquals(writeCompletedHandler, null));
            // Because WriteCompleted is never reset, a second BeginWrite on the same instance
            // fails this assert.
            Contract.Assert(!WriteCompleted);   // Эту операцию записи мы еще не обработали.

            this.fileWrittenHandler = fileWrittenHandler;
            this.writeCompletedHandler = writeCompletedHandler;
            // A fresh token source per run; DoCancelRead cancels this one through the field.
            writeCt = new CancellationTokenSource();
            // Passing the token to StartNew means a cancel before the task starts skips
            // DoWriteCard entirely, so no completion message is sent. ContinueWith without options
            // runs DisposeWriteCard once the first task ends in any state, completed, faulted or
            // cancelled.
            writeTask = Task.Factory.StartNew(DoWriteCard, writeCt.Token).ContinueWith(t => DisposeWriteCard(t));
        }

        /// <summary>
        /// Captured once per run, so the .ddd name, the .xml name, the description Date and, for
        /// driver cards, the value written back to the card all carry the same instant.
        /// </summary>
        private DateTime WriteTimeStamp;


        /// <summary>
        /// Runs on the worker: builds the file names, fills the archive, then writes the XML
        /// description. Only CardReaderException is caught here. Any other exception faults the
        /// task without calling writeCompletedHandler, though DisposeWriteCard still runs.
        /// </summary>
        private void DoWriteCard()
        {
            WriteTimeStamp = DateTime.Now;
            // The base name is "Card_" plus local time in yyyyMMdd_HHmmss form and is shared by
            // the .ddd and .xml files, so two runs within the same second produce the same names.
            String timeStamp = String.Format("Card_{0:yyyyMMdd_HHmmss}", WriteTimeStamp);
            // GetFullPath makes a relative dataDir absolute against the process's current
            // directory.
            DDDFileName = Path.GetFullPath(Path.Combine(dataDir, String.Format("{0}.ddd", timeStamp)));

            try
            {
                // The using block disposes the writer on every exit, including the cancel return
                // and a thrown exception; Complete is reached only after every file of the
                // sequence was written.
                using (DDDWriter writer = new DDDWriter(DDDFileName))
                {
                    // False means cancellation was seen before some file. The partly written .ddd
                    // stays on disk and no .xml is created.
                    if (!WriteCard(writer))
                    {
                        writeCompletedHandler(false, new[] { "Чтение карты отменено." });
                        return;
                    }

                    writer.Complete();
                }

                // Built after the writer is disposed, from the properties WriteCard filled while
                // parsing the identification files.
                DDDDescription description = new DDDDescription() { 
                    Date = WriteTimeStamp,
                    CardNumber = CardNumber,
                    CardExpiryDate = CardExpiryDate,
                    Holder = Holder, 
                    TypeOfTachographCard = TypeOfTachographCard,
                    Files = FileCount
                };

                String xmlFileName = Path.GetFullPath(Path.Combine(dataDir, String.Format("{0}.xml", timeStamp)));
                DDDDescSerializer.Serialize(description, xmlFileName);
                // Success reports two messages: the archive path, then a completion note.
                writeCompletedHandler(true, new[] { 
                    String.Format("Сформирован файл данных {0}.", DDDFileName),
                    "Чтение карты завершено."
                });
            }
            catch (CardReaderException ex)
            {
                // The exception is logged, and its message is shown ahead of the cancellation
                // note.
                ExceptionHandling.Log(ex);
                writeCompletedHandler(false, new[] { ex.Message, "Чтение карты отменено." });
            }
        }
        
        /// <summary>
        /// Continuation for every run: it drops the handler references, marks the run finished and
        /// notifies listeners. The task argument is not inspected, so success, cancellation and
        /// failure end the same way here.
        /// </summary>
        private void DisposeWriteCard(Task t)
        {
            fileWrittenHandler = null;
            writeCompletedHandler = null;
            // Set after the handlers are cleared, so a listener reacting to Changed sees a
            // finished model.
            WriteCompleted = true;
            OnChanged();
        }

        /// <summary>
        /// Reads the two common files, then the application header to learn the card type, and
        /// hands off to the type-specific sequence. It returns false only when a cancellation was
        /// seen; card errors arrive as exceptions.
        /// </summary>
        private Boolean WriteCard(DDDWriter writer)
        {
            // Provisional count covering the two common files and the header, shown until the card
            // type sets its own count.
            FileCount = 3;
            OnChanged();

            // Always read EF_ICC & EF_IC
            if (!WriteCardFile(writer, SmartCardFiles.EF_ICC))
                return false;
            // EF_ICC and EF_IC are stored unsigned and are read before the tachograph application
            // is selected below.
            if (!WriteCardFile(writer, SmartCardFiles.EF_IC))
                return false;

            // Read type of card
            OnFileRead(SmartCardFiles.EF_Application_Identification_Header);
            // Selects the tachograph application before its header and the type-specific files are
            // read.
            reader.SelectTachographApp();
            // The header is read directly rather than through WriteCardFile, so it is not archived
            // or signed, and it skips the cancellation check and progress message.
            Byte[] appIdHeaderData = reader.ReadFile(SmartCardFiles.EF_Application_Identification_Header, 0);
            EF_Application_Identification_Header appIdHeader = new EF_Application_Identification_Header(appIdHeaderData, converter);
            TypeOfTachographCard = appIdHeader.TypeOfTachographCard;
            Title = TypeOfTachographCard;
            OnChanged();

            // The numeric type id picks the sequence; the string form is used only for display and
            // the error text.
            switch (appIdHeader.TypeOfTachographCardId)
            {
                case EquipmentType.DriverCard:
                    return WriteDriverCard(writer);
                case EquipmentType.WorkshopCard:
                    return WriteWorkshopCard(writer);
                case EquipmentType.ControlCard:
                    return WriteControlCard(writer);
                case EquipmentType.CompanyCard:
                    return WriteCompanyCard(writer);
                default:
                    // An unsupported type id aborts the run with an exception carrying the type
                    // text.
                    throw new TachoCardReaderException(String.Format("Тип карты {0} не поддерживается.", appIdHeader.TypeOfTachographCard));
            }
        }

        /// <summary>
        /// Company sequence: identification is first read unsigned to fill the metadata. Then the
        /// application identification, certificates, key identifiers, identification again,
        /// activity data and archive requests are stored with signatures, in that order.
        /// </summary>
        private Boolean WriteCompanyCard(DDDWriter writer)
        {
            // Read card identification and get number & expiry date
            Byte[] idCompanyData = reader.ReadFile(SmartCardFiles.EF_Identification_Company, 0);
            EF_Identification_Company idCompany = new EF_Identification_Company(idCompanyData, converter);
            CardNumber = idCompany.CardIdentification.CardNumber;
            CardExpiryDate = idCompany.CardIdentification.CardExpiryDate;
            // For company cards Holder is the company name, not a person's name.
            Holder = idCompany.CompanyCardHolderIdentification.CompanyName;
            FileCount = 10;
            OnChanged();

            // Read application identification
            Byte[] appIdCompanyData = null;
            // The application identification bytes are kept because they set how many activity
            // records, and so how many bytes, the activity file holds.
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Application_Identification_Company, out appIdCompanyData))
                return false;

            // Parse the records defined in application identification
            EF_Application_Identification_Company appIdCompany = new EF_Application_Identification_Company(appIdCompanyData, converter);

            // Read EF_Card_CertificateGOST into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Card_CertificateGOST))
                return false;

            // Read EF_Key_Identificators into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Key_Identificators))
                return false;

            // Read EF_CA_CertificateGOST into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_CA_CertificateGOST))
                return false;

            // Read EF_Identification_Company into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Identification_Company))
                return false;

            // Read EF_Company_Activity_Data into DDDArchive & sign
            Int32 fileLength = SmartCardFiles.EF_Company_Activity_Data_HeaderSize + appIdCompany.NoOfControlActivityRecords * SmartCardFiles.EF_Company_Activity_Data_RecordSize;
            SmartCardFileInfo fi = SmartCardFiles.EF_Company_Activity_Data;
            // Size is header + NoOfControlActivityRecords * record size; for example, if the
            // header were 2 bytes and a record 4, a card declaring 3 records gives 2 + 3 * 4 = 14
            // bytes. Convert.ToUInt16 throws OverflowException for a sum above 65535.
            fi.Size = Convert.ToUInt16(fileLength);
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Read EF_Archive_Requests into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Archive_Requests))
                return false;

            // Reached only when no file in the sequence saw cancellation.
            return true;
        }

        /// <summary>
        /// Control card sequence: the same order as the company card, but Holder is taken from the
        /// cardholder name and the variable-length file is the controller activity data.
        /// </summary>
        private Boolean WriteControlCard(DDDWriter writer)
        {
            // Read card identification and get number & expiry date
            Byte[] idControlData = reader.ReadFile(SmartCardFiles.EF_Identification_Control, 0);
            EF_Identification_Control idControl = new EF_Identification_Control(idControlData, converter);
            CardNumber = idControl.CardIdentification.CardNumber;
            CardExpiryDate = idControl.CardIdentification.CardExpiryDate;
            // Holder is surname and first names joined by a single space.
            Holder = String.Format("{0} {1}", idControl.ControlCardHolderIdentification.CardHolderName.HolderSurname, idControl.ControlCardHolderIdentification.CardHolderName.HolderFirstNames);
            FileCount = 10;
            OnChanged();

            // Read application identification
            Byte[] appIdControlData = null;
            // These bytes supply NoOfControlActivityRecords, which sizes the activity file below.
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Application_Identification_Control, out appIdControlData))
                return false;

            // Parse the records defined in application identification
            EF_Application_Identification_Control appIdControl = new EF_Application_Identification_Control(appIdControlData, converter);

            // Read EF_Card_CertificateGOST into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Card_CertificateGOST))
                return false;

            // Read EF_Key_Identificators into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Key_Identificators))
                return false;

            // Read EF_CA_CertificateGOST into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_CA_CertificateGOST))
                return false;

            // Read EF_Identification_Control into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Identification_Control))
                return false;

            // Read EF_Controllor_Activity_Data into DDDArchive & sign
            Int32 fileLength = SmartCardFiles.EF_Controllor_Activity_Data_HeaderSize + appIdControl.NoOfControlActivityRecords * SmartCardFiles.EF_Controllor_Activity_Data_RecordSize;
            SmartCardFileInfo fi = SmartCardFiles.EF_Controllor_Activity_Data;
            // Same sizing pattern as the company card, using the controller activity header and
            // record sizes.
            fi.Size = Convert.ToUInt16(fileLength);
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Read EF_Archive_Requests into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Archive_Requests))
                return false;

            return true;
        }

        /// <summary>
        /// Workshop sequence, the longest: after the application identification it stores
        /// certificates, certificate requests, identification and download data. Then it stores
        /// files sized from the application identification counts, and finally
        /// EF_Specific_Conditions with a fixed size.
        /// </summary>
        private Boolean WriteWorkshopCard(DDDWriter writer)
        {
            // Read card identification and get number & expiry date
            Byte[] idWorkshopData = reader.ReadFile(SmartCardFiles.EF_Identification_Workshop, 0);
            EF_Identification_Workshop idWorkshop = new EF_Identification_Workshop(idWorkshopData, converter);
            CardNumber = idWorkshop.CardIdentification.CardNumber;
            CardExpiryDate = idWorkshop.CardIdentification.CardExpiryDate;
            Holder = String.Format("{0} {1}", idWorkshop.WorkshopCardHolderIdentification.CardHolderName.HolderSurname, idWorkshop.WorkshopCardHolderIdentification.CardHolderName.HolderFirstNames);
            FileCount = 23;
            OnChanged();

            // Read application identification
            Byte[] appIdWorkshopData = null;
            // Parsed below to size the calibration, events, faults, activity, vehicles and places
            // files.
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Application_Identification_Workshop, out appIdWorkshopData))
                return false;

            // Parse the records defined in application identification
            EF_Application_Identification_Workshop appIdWorkshop = new EF_Application_Identification_Workshop(appIdWorkshopData, converter);

            // Read EF_Card_CertificateGOST into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Card_CertificateGOST))
                return false;

            // Read EF_Key_Identificators into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Key_Identificators))
                return false;

            // Read EF_Temporary_Cert into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Temporary_Cert))
                return false;

            // Read EF_Cert_Request into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Cert_Request))
                return false;

            // Read EF_VU_Cert into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_VU_Cert))
                return false;
            
            // Read EF_Archive_Requests into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Archive_Requests))
                return false;

            // Read EF_VU_Cert_Request into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_VU_Cert_Request))
                return false;

            // Read EF_CA_CertificateGOST into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_CA_CertificateGOST))
                return false;

            // Read EF_Identification_Workshop into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Identification_Workshop))
                return false;

            // Read EF_Card_Download into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Card_Download))
                return false;

            // Read EF_Calibration into DDDArchive & sign
            Int32 fileLength = SmartCardFiles.EF_Calibration_HeaderSize + appIdWorkshop.NoOfCalibrationRecords * SmartCardFiles.EF_Calibration_RecordSize;
            SmartCardFileInfo fi = SmartCardFiles.EF_Calibration;
            // Calibration size is header + NoOfCalibrationRecords * record size.
            fi.Size = Convert.ToUInt16(fileLength);
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Read EF_Events_Data into DDDArchive & sign
            fileLength = SmartCardFiles.EF_Events_Data_PackageSize * appIdWorkshop.NoOfEventsPerType * SmartCardFiles.EF_Events_Data_RecordSize;
            fi = SmartCardFiles.EF_Events_Data;
            // Events size has no header term: package size * NoOfEventsPerType * record size; for
            // example, package size 6, record size 24 and 2 events per type would give 6 * 2 * 24
            // = 288 bytes.
            fi.Size = Convert.ToUInt16(fileLength);
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Read EF_Faults_Data into DDDArchive & sign
            fileLength = SmartCardFiles.EF_Faults_Data_PackageSize * appIdWorkshop.NoOfFaultsPerType * SmartCardFiles.EF_Faults_Data_RecordSize;
            fi = SmartCardFiles.EF_Faults_Data;
            // Faults use the same three-factor product, with NoOfFaultsPerType.
            fi.Size = Convert.ToUInt16(fileLength);
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Read EF_Driver_Acitivity_Data into DDDArchive & sign
            fileLength = SmartCardFiles.EF_Driver_Activity_Data_HeaderSize + appIdWorkshop.ActivityStructureLength;
            fi = SmartCardFiles.EF_Driver_Activity_Data;
            // Activity size adds the header to ActivityStructureLength, which is already a byte
            // length rather than a record count.
            fi.Size = Convert.ToUInt16(fileLength);
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Read EF_Vehicles_Used into DDDArchive & sign
            fileLength = SmartCardFiles.EF_Vehicles_Used_HeaderSize + appIdWorkshop.NoOfCardVehicleRecords * SmartCardFiles.EF_Vehicles_Used_RecordSize;
            fi = SmartCardFiles.EF_Vehicles_Used;
            // Vehicles size is header + NoOfCardVehicleRecords * record size.
            fi.Size = Convert.ToUInt16(fileLength);
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Read EF_Places into DDDArchive & sign
            fileLength = SmartCardFiles.EF_Places_HeaderSize + appIdWorkshop.NoOfCardPlaceRecords * SmartCardFiles.EF_Places_RecordSize;
            fi = SmartCardFiles.EF_Places;
            // Places size is header + NoOfCardPlaceRecords * record size.
            fi.Size = Convert.ToUInt16(fileLength);
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Read EF_Current_Usage into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Current_Usage))
                return false;

            // Read EF_Control_Activity_Data into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Control_Activity_Data))
                return false;

            // Read EF_Specific_Conditions into DDDArchive & sign
            fi = SmartCardFiles.EF_Specific_Conditions;
            // The size is set to a fixed 10 before reading here; the driver sequence reads
            // EF_Specific_Conditions as SmartCardFiles defines it.
            fi.Size = 10;
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            return true;
        }

        /// <summary>
        /// Driver sequence: reads identification and the last-download record for metadata, stores
        /// the fixed files with signatures, sizes the variable files from the application
        /// identification, and ends by writing this run's timestamp to the card.
        /// </summary>
        private Boolean WriteDriverCard(DDDWriter writer)
        {
            // Read card identification and get number & expiry date
            Byte[] idDriverData = reader.ReadFile(SmartCardFiles.EF_Identification_Driver, 0);
            EF_Identification_Driver idDriver = new EF_Identification_Driver(idDriverData, converter);

            // Read last driver download 
            Byte[] downloadData = reader.ReadFile(SmartCardFiles.EF_Card_Download_Driver, 0);
            // Read here without a cancellation check or archive entry. The same file is stored
            // before the card is updated, so the archive holds the previous download time.
            EF_Card_Download download = new EF_Card_Download(downloadData, converter);

            // For driver cards both the title and the holder text carry the last download time in
            // brackets.
            Title = String.Format("{0} [{1}]", TypeOfTachographCard, download.LastCardDownload);
            CardNumber = idDriver.CardIdentification.CardNumber;
            CardExpiryDate = idDriver.CardIdentification.CardExpiryDate;
            Holder = String.Format("{0} {1} [{2}]", idDriver.DriverCardHolderIdentification.CardHolderName.HolderSurname, idDriver.DriverCardHolderIdentification.CardHolderName.HolderFirstNames, download.LastCardDownload);
            // Set only after both identification reads, so the progress count changes after these
            // two unarchived reads.
            FileCount = 18;
            OnChanged();

            // Read application identification
            Byte[] appIdDriverData = null;
            // These bytes supply the counts and lengths used to size the events, faults, activity,
            // vehicles and places files below.
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Application_Identification_Driver, out appIdDriverData))
                return false;

            // Parse the records defined in application identification
            EF_Application_Identification_Driver appIdDriver = new EF_Application_Identification_Driver(appIdDriverData, converter);

            // Read EF_Card_CertificateGOST into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Card_CertificateGOST))
                return false;

            // Read EF_Key_Identificators into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Key_Identificators))
                return false;

            // Read EF_CA_CertificateGOST into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_CA_CertificateGOST))
                return false;
            
            // Read EF_Identification_Driver into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Identification_Driver))
                return false;

            // Read EF_Card_Download_Driver into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Card_Download_Driver))
                return false;

            // Read EF_Driving_Licence_Info into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Driving_Licence_Info))
                return false;

            // Calculate length of EF_Events_Data
            Int32 fileLength = SmartCardFiles.EF_Events_Data_PackageSize * appIdDriver.NoOfEventsPerType * SmartCardFiles.EF_Events_Data_RecordSize;
            SmartCardFileInfo fi = SmartCardFiles.EF_Events_Data;
            // Events size is package size * NoOfEventsPerType * record size, with no header term.
            fi.Size = Convert.ToUInt16(fileLength);

            // Read EF_Events_Data into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Calculate length of EF_FaultsData
            fileLength = SmartCardFiles.EF_Faults_Data_PackageSize * appIdDriver.NoOfFaultsPerType * SmartCardFiles.EF_Faults_Data_RecordSize;
            fi = SmartCardFiles.EF_Faults_Data;
            // Faults size is the same three-factor product, with NoOfFaultsPerType.
            fi.Size = Convert.ToUInt16(fileLength);

            // Read EF_Faults_Data into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Calculate length of EF_Driver_Activity_Data
            fileLength = SmartCardFiles.EF_Driver_Activity_Data_HeaderSize + appIdDriver.ActivityStructureLength;
            fi = SmartCardFiles.EF_Driver_Activity_Data;
            // Activity size is header + ActivityStructureLength, a byte length.
            fi.Size = Convert.ToUInt16(fileLength);

            // Read EF_Driver_Activity_Data into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Calculate length of EF_Vehicles_Used
            fileLength = SmartCardFiles.EF_Vehicles_Used_HeaderSize + appIdDriver.NoOfCardVehicleRecords * SmartCardFiles.EF_Vehicles_Used_RecordSize;
            fi = SmartCardFiles.EF_Vehicles_Used;
            // Vehicles size is header + NoOfCardVehicleRecords * record size.
            fi.Size = Convert.ToUInt16(fileLength);

            // Read EF_Vehicles_Used into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Calculate length of EF_Places
            fileLength = SmartCardFiles.EF_Places_HeaderSize + appIdDriver.NoOfCardPlaceRecords * SmartCardFiles.EF_Places_RecordSize;
            fi = SmartCardFiles.EF_Places;
            // Places size is header + NoOfCardPlaceRecords * record size.
            fi.Size = Convert.ToUInt16(fileLength);

            // Read EF_Places into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, fi))
                return false;

            // Read EF_Current_Usage into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Current_Usage))
                return false;

            // Read EF_Control_Activity_Data into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Control_Activity_Data))
                return false;

            // Read EF_Specific_Conditions into DDDArchive & sign
            if (!WriteCardFileAndSign(writer, SmartCardFiles.EF_Specific_Conditions))
                return false;

            // Обновляем метку даты/времени последнего чтения карты
            // Для этого формируем новое содержимое файла и сохраняем его
            Byte[] driverDownload = converter.FromTimeReal(WriteTimeStamp);
            // Reached only after every file was read and signed; a cancel returns earlier and
            // leaves the stored download time unchanged. The new value is WriteTimeStamp, the
            // instant used in the file names.
            reader.UpdateFile(SmartCardFiles.EF_Card_Download_Driver, driverDownload, 0);

            return true;
        }

        /// <summary>
        /// Overload for callers that do not need the file bytes.
        /// </summary>
        private Boolean WriteCardFile(DDDWriter writer, SmartCardFileInfo sCardFile)
        {
            Byte[] fileData = null;
            return WriteCardFile(writer, sCardFile, out fileData);
        }
        
        /// <summary>
        /// Returns false without touching the card when cancellation was requested. Otherwise it
        /// reports progress, reads the whole file from offset 0 and appends it to the archive with
        /// the third argument true. The check runs only before each file, so a read in progress
        /// finishes first.
        /// </summary>
        private Boolean WriteCardFile(DDDWriter writer, SmartCardFileInfo sCardFile, out Byte[] fileData)
        {
            if (writeCt.IsCancellationRequested)
            {
                fileData = null;
                return false;
            }

            OnFileRead(sCardFile);
            fileData = reader.ReadFile(sCardFile, 0);
            writer.Write(sCardFile, fileData, true);
            return true;
        }

        private Boolean WriteCardFileAndSign(DDDWriter writer, SmartCardFileInfo sCardFile)
        {
            Byte[] fileData = null;
            return WriteCardFileAndSign(writer, sCardFile, out fileData);
        }

        /// <summary>
        /// Stores the content through WriteCardFile, then reads the card's signature for the same
        /// file and appends it with the third argument false. On cancellation neither content nor
        /// signature is written, and fileData is null.
        /// </summary>
        private Boolean WriteCardFileAndSign(DDDWriter writer, SmartCardFileInfo sCardFile, out Byte[] fileData)
        {
            if (!WriteCardFile(writer, sCardFile, out fileData))
            {
                fileData = null;
                return false;
            }

            Byte[] sigFileData = reader.ReadFileSign(sCardFile);
            writer.Write(sCardFile, sigFileData, false);
            return true;
        }

        /// <summary>
        /// Formats the progress text with the file's name and passes it to the handler given to
        /// BeginWrite.
        /// </summary>
        private void OnFileRead(SmartCardFileInfo sCardFile)
        {
            fileWrittenHandler(String.Format("Чтение файла карты {0} ...", sCardFile.Name));
        }

        /// <summary>
        /// Returns at once; the cancel and the wait run on a separate task, so the caller is not
        /// blocked while the current card file finishes.
        /// </summary>
        internal void BeginCancelRead()
        {
            Task.Factory.StartNew(DoCancelRead);
        }

        private void DoCancelRead()
        {
            // Does nothing when no write was started or it has already ended.
            if (!Object.ReferenceEquals(writeTask, null) && !writeTask.IsCompleted)
            {
                writeCt.Cancel();
                // writeTask is the continuation, so when this wait returns DisposeWriteCard has
                // run and WriteCompleted is true.
                writeTask.Wait();
            }
        }

        #endregion
    }
}
