/*
 * Holds one smart card command as its four header bytes plus a payload, and flattens them into the
 * byte sequence sent to the card. ToArray writes CLA, INS, P1 and P2 in that order, then the
 * payload unchanged. Any length byte must therefore already be inside PayLoad, which is where the
 * factory methods put it.
 */
using System.Collections.Generic;

namespace TorteVo.PSSC
{
    public sealed class ApduRequest
    {
        private byte cla;
        private byte ins;
        private byte p1;
        private byte p2;
        private byte[] payLoad;

        public ApduRequest(byte cla, byte ins, byte p1, byte p2, byte[] payLoad)
        {
            Cla = cla;
            Ins = ins;
            P1 = p1;
            P2 = p2;
            PayLoad = payLoad;
        }

        public byte Cla
        {
            get { return cla; }
            set { cla = value; }
        }

        public byte Ins
        {
            get { return ins; }
            set { ins = value; }
        }

        public byte P1
        {
            get { return p1; }
            set { p1 = value; }
        }

        public byte P2
        {
            get { return p2; }
            set { p2 = value; }
        }

        public byte[] PayLoad
        {
            get { return payLoad; }
            set { payLoad = value; }
        }

        public byte[] ToArray()
        {
            var result = new List<byte>();
            result.Add(Cla);
            result.Add(Ins);
            result.Add(P1);
            result.Add(P2);
            // A null PayLoad makes AddRange throw ArgumentNullException, and an empty one yields a
            // four-byte command.
            result.AddRange(PayLoad);
            return result.ToArray();
        }
    }
}
