using System.Xml.Serialization;
using System.IO;

namespace TorteVo
{
	internal static class DDDDescSerializer
	{
		/// <summary>
		/// One factory is shared by both directions so the same serializer settings apply when
		/// saving and loading.
		/// </summary>
		static XmlSerializerFactory xmlFactory = new XmlSerializerFactory();

		internal static void Serialize(DDDDescription description, string fileName)
		{
			// File.Create truncates an existing file, so saving over a description replaces it
			// completely.
			using (FileStream xmlFile = File.Create(fileName))
			{
				XmlSerializer xmlSerializer = xmlFactory.CreateSerializer(typeof(DDDDescription));
				xmlSerializer.Serialize(xmlFile, description);
                xmlFile.Flush();
                xmlFile.Close();
			}
		}


        internal static DDDDescription Deserialize(string fileName)
        {
            // OpenRead throws if the file does not exist instead of creating an empty one. It asks
            // for reading only and lets others read, so a read-only or open file loads too.
            using (FileStream xmlFile = File.OpenRead(fileName))
            {
                XmlSerializer xmlSerializer = xmlFactory.CreateSerializer(typeof(DDDDescription));
                return (DDDDescription)xmlSerializer.Deserialize(xmlFile);
            }
        }
    }
}
