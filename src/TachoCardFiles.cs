/*
 * Two-byte file identifiers that fit the two ID bytes SelectFile sends high byte first, so 0x0520
 * goes out as 05 20. EF_ICC and EF_IC sit outside the 0x05xx group and the certificate files use
 * 0xC2xx. DF_Tachograph, the only DF name, has no SmartCardFiles entry.
 */
namespace TorteVo
{
    public enum TachoCardFiles : ushort
    {
        EF_ICC = 0x0002,
        EF_IC = 0x0005,
        DF_Tachograph = 0x0500,
        EF_Application_Identification = 0x0501,
        EF_Card_CertificateGOST = 0xC200,
        EF_Key_Identificators = 0xC201,
        EF_Temporary_Cert = 0xC203,
        EF_Cert_Request = 0xC204,
        EF_VU_Cert = 0xC205,
        EF_Archive_Requests = 0xC206,
        EF_VU_Cert_Request = 0xC207,
        EF_CA_CertificateGOST = 0xC208,
        EF_Card_Download = 0x0509,
        EF_Identification = 0x0520,
        EF_Card_Download_Driver = 0x050E,
        EF_Calibration = 0x050A,
        EF_Sensor_Installation_Data = 0x050B,
        EF_Controllor_Activity_Data = 0x050C,
        EF_Company_Activity_Data = 0x050D,
        EF_Driving_Licence_Info = 0x0521,
        EF_Events_Data = 0x0502,
        EF_Faults_Data = 0x0503,
        EF_Driver_Activity_Data = 0x0504,
        EF_Vehicles_Used = 0x0505,
        EF_Places = 0x0506,
        EF_Current_Usage = 0x0507,
        EF_Control_Activity_Data = 0x0508,
        EF_Specific_Conditions = 0x0522,
    }
}
