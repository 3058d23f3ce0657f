namespace TorteVo
{
    /// <summary>
    /// A .ddd file in the data folder; Description is null when no .xml sits beside it.
    /// </summary>
    public sealed class DDDFileInfo
    {
        public string FileName { get; set; }

        public DDDDescription Description { get; set; }
    }
}
