/*
 * Lists the card files the reader knows, each with an ID from TachoCardFiles, a name and an
 * expected size in bytes, plus layout constants for files described by header and record sizes.
 * Several entries share one ID because the same file has a different length per card type. The
 * identification and application identification files each have one entry per card type, and the
 * identification sizes match the offsets the EF_Identification readers use. Entries without a Size
 * keep 0 and come with header, record or package constants at the end of the class instead.
 */
using System.Xml.Serialization;

namespace TorteVo
{
    public static class SmartCardFiles
    {
        /// <summary>
        /// Calibration layout is a 3-byte header, then records of 104 + 1 = 105 bytes.
        /// </summary>
        public const int EF_Calibration_HeaderSize = 3;
        public const int EF_Calibration_RecordSize = 104 + 1;
        public static readonly SmartCardFileInfo EF_ICC = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_ICC,
            Name = "EF_ICC",
            Size = 25
        };
        public static readonly SmartCardFileInfo EF_IC = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_IC,
            Name = "EF_IC",
            Size = 8
        };
        /// <summary>
        /// The header, driver, workshop, control and company entries all carry ID 0x0501 and differ
        /// only in their sizes of 3, 10, 11, 5 and 5.
        /// </summary>
        public static readonly SmartCardFileInfo EF_Application_Identification_Header = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Application_Identification,
            Name = "EF_Application_Identification_Header",
            Size = 3
        };
        public static readonly SmartCardFileInfo EF_Application_Identification_Driver = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Application_Identification,
            Name = "EF_Application_Identification_Driver",
            Size = 10
        };
        public static readonly SmartCardFileInfo EF_Application_Identification_Workshop = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Application_Identification,
            Name = "EF_Application_Identification_Workshop",
            Size = 11
        };
        public static readonly SmartCardFileInfo EF_Application_Identification_Control = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Application_Identification,
            Name = "EF_Application_Identification_Control",
            Size = 5
        };
        public static readonly SmartCardFileInfo EF_Application_Identification_Company = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Application_Identification,
            Name = "EF_Application_Identification_Company",
            Size = 5
        };
        /// <summary>
        /// The files in the 0xC2xx range below have sizes from 14 up to 2048 bytes.
        /// </summary>
        public static readonly SmartCardFileInfo EF_Card_CertificateGOST = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Card_CertificateGOST,
            Name = "EF_Card_CertificateGOST",
            Size = 1000
        };
        public static readonly SmartCardFileInfo EF_Key_Identificators = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Key_Identificators,
            Name = "EF_Key_Identificators",
            Size = 16
        };
        public static readonly SmartCardFileInfo EF_Temporary_Cert = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Temporary_Cert,
            Name = "EF_Temporary_Cert",
            Size = 1024
        };
        public static readonly SmartCardFileInfo EF_Cert_Request = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Cert_Request,
            Name = "EF_Cert_Request",
            Size = 1024
        };
        public static readonly SmartCardFileInfo EF_VU_Cert = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_VU_Cert,
            Name = "EF_VU_Cert",
            Size = 2048
        };
        public static readonly SmartCardFileInfo EF_Archive_Requests = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Archive_Requests,
            Name = "EF_Archive_Requests",
            Size = 14
        };
        public static readonly SmartCardFileInfo EF_VU_Cert_Request = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_VU_Cert_Request,
            Name = "EF_VU_Cert_Request",
            Size = 1024
        };
        public static readonly SmartCardFileInfo EF_CA_CertificateGOST = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_CA_CertificateGOST,
            Name = "EF_CA_CertificateGOST",
            Size = 1000
        };
        /// <summary>
        /// 143 bytes is the 65-byte common part (1 + 16 + 36 + 3 × 4) plus 36 + 36 + 4 + 2 for the
        /// two names, the birth date and the language.
        /// </summary>
        public static readonly SmartCardFileInfo EF_Identification_Driver = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Identification,
            Name = "EF_Identification",
            Size = 143
        };
        /// <summary>
        /// 211 = 65 + 4 × 36 + 2, covering name, address, surname and first names, then the
        /// language. The control entry below has the same layout.
        /// </summary>
        public static readonly SmartCardFileInfo EF_Identification_Workshop = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Identification,
            Name = "EF_Identification_Workshop",
            Size = 211
        };
        public static readonly SmartCardFileInfo EF_Identification_Control = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Identification,
            Name = "EF_Identification_Control",
            Size = 211
        };
        /// <summary>
        /// 139 = 65 + 36 + 36 + 2, because the company file has no holder name.
        /// </summary>
        public static readonly SmartCardFileInfo EF_Identification_Company = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Identification,
            Name = "EF_Identification_Company",
            Size = 139
        };
        public static readonly SmartCardFileInfo EF_Card_Download_Driver = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Card_Download_Driver,
            Name = "EF_Card_Download_Driver",
            Size = 4
        };
        public static readonly SmartCardFileInfo EF_Card_Download = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Card_Download,
            Name = "EF_Card_Download",
            Size = 2
        };
        public static readonly SmartCardFileInfo EF_Driving_Licence_Info = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Driving_Licence_Info,
            Name = "EF_Driving_Licence_Info",
            Size = 53
        };
        /// <summary>
        /// Has no Size, so it stays 0. The same holds for the other entries below that omit it,
        /// each of which has header, record or package constants at the end of the class.
        /// </summary>
        public static readonly SmartCardFileInfo EF_Calibration = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Calibration,
            Name = "EF_Calibration"
        };
        /// <summary>
        /// A different file from EF_Control_Activity_Data: the IDs are 0x050C and 0x0508, and only
        /// the latter has a fixed Size of 46.
        /// </summary>
        public static readonly SmartCardFileInfo EF_Controllor_Activity_Data = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Controllor_Activity_Data,
            Name = "EF_Controllor_Activity_Data"
        };
        public static readonly SmartCardFileInfo EF_Company_Activity_Data = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Company_Activity_Data,
            Name = "EF_Company_Activity_Data"
        };
        public static readonly SmartCardFileInfo EF_Sensor_Installation_Data = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Sensor_Installation_Data,
            Name = "EF_Sensor_Installation_Data",
            Size = 16
        };
        public static readonly SmartCardFileInfo EF_Events_Data = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Events_Data,
            Name = "EF_Events_Data"
        };
        public static readonly SmartCardFileInfo EF_Faults_Data = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Faults_Data,
            Name = "EF_Faults_Data"
        };
        public static readonly SmartCardFileInfo EF_Driver_Activity_Data = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Driver_Activity_Data,
            Name = "EF_Driver_Activity_Data"
        };
        public static readonly SmartCardFileInfo EF_Vehicles_Used = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Vehicles_Used,
            Name = "EF_Vehicles_Used"
        };
        public static readonly SmartCardFileInfo EF_Places = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Places,
            Name = "EF_Places"
        };
        public static readonly SmartCardFileInfo EF_Current_Usage = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Current_Usage,
            Name = "EF_Current_Usage",
            Size = 19
        };
        public static readonly SmartCardFileInfo EF_Control_Activity_Data = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Control_Activity_Data,
            Name = "EF_Control_Activity_Data",
            Size = 46
        };
        public static readonly SmartCardFileInfo EF_Specific_Conditions = new SmartCardFileInfo
        {
            Id = TachoCardFiles.EF_Specific_Conditions,
            Name = "EF_Specific_Conditions",
            Size = 280
        };
        /// <summary>
        /// Sums evaluate to the constant's value: 45 + 1 = 46, 23 + 1 = 24, 30 + 1 = 31 and 9 + 1 =
        /// 10.
        /// </summary>
        public const int EF_Controllor_Activity_Data_HeaderSize = 2;
        public const int EF_Controllor_Activity_Data_RecordSize = 45 + 1;
        public const int EF_Company_Activity_Data_HeaderSize = 2;
        public const int EF_Company_Activity_Data_RecordSize = 45 + 1;
        /// <summary>
        /// Typed byte, while the neighbouring constants are int. The values are 24 and 6.
        /// </summary>
        public const byte EF_Events_Data_RecordSize = 23 + 1;
        public const byte EF_Events_Data_PackageSize = 6;
        public const int EF_Faults_Data_RecordSize = 23 + 1;
        public const int EF_Faults_Data_PackageSize = 1 + 1;
        /// <summary>
        /// Driver activity has only a header size here, with no record size.
        /// </summary>
        public const int EF_Driver_Activity_Data_HeaderSize = 4;
        public const int EF_Vehicles_Used_HeaderSize = 1 + 1;
        public const int EF_Vehicles_Used_RecordSize = 30 + 1;
        /// <summary>
        /// Written as 0 + 1, so the header is one byte.
        /// </summary>
        public const int EF_Places_HeaderSize = 0 + 1;
        public const int EF_Places_RecordSize = 9 + 1;
    }
}
