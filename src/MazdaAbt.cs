/*
 * Parses .abt text into checksummed byte rows keyed by a four-character block/row code, lets
 * callers read and overwrite bit fields, and writes the text back. The constructor fills data, an
 * untouched copy in original, and each key's line index in positions. Bits and QuickOff edit data
 * in place. Output compares against original to rewrite only the changed lines, recomputing their
 * checksums and, for IC block 4, a sum kept in row 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TortaTra
{
    public sealed class MazdaAbt
    {
        public string Module;
        private Dictionary<string, byte[]> data=new Dictionary<string,byte[]>();
        private Dictionary<string, int> positions=new Dictionary<string,int>();
        private Dictionary<string, byte[]> original=new Dictionary<string,byte[]>();
        private string[] lines;
        private string originalText;

        /// <summary>
        /// Turns a two-character code back into a number: the letter counts sixteens from G and the
        /// hex digit adds units, so "H3" gives 16+3=19.
        /// </summary>
        static int Number(string v){ return (v[0]-'G')*16+Convert.ToInt32(v.Substring(1),16); }
        static string Key(int block,int row){ return (char)('G'+block/16)+(block%16).ToString("X")+(char)('G'+row/16)+(row%16).ToString("X"); }
        int Check(string key, byte[] bytes)
        {
            // The seed depends on the module. Each half of the key is decoded, then its decimal
            // digits are reread as hex, so row 25 adds 0x25=37. The last byte holds the checksum
            // and is left out of the sum.
            int checksum=(Module=="IC")?39:56; checksum+=Convert.ToInt32(Number(key.Substring(0,2)).ToString(),16)+Convert.ToInt32(Number(key.Substring(2,2)).ToString(),16);
            for(int i=0;i<bytes.Length-1;i++) checksum+=bytes[i]; return checksum&0xff;
        }
        public MazdaAbt(string path,string module):this(File.ReadAllText(path),module,true){}
        public MazdaAbt(string text,string module,bool fromText){
            Module=module; originalText=text; lines=text.Replace("\r\n","\n").Replace("\r","\n").Split('\n');
            if(lines.Length>0&&lines[lines.Length-1]=="") Array.Resize(ref lines,lines.Length-1);
            for(int i=0;i<lines.Length;i++){
                string line=lines[i].Trim(); if(line.Length==0||line.StartsWith(";")) continue;
                var m=Regex.Match(line,"^("+(module=="IC"?"720":"731")+")([G-Z][0-9A-F][G-Z][0-9A-F])((?:[0-9A-F]{2})+)$");
                if(!m.Success) throw new InvalidDataException("รูปแบบไฟล์ไม่ตรงกับ "+module);
                string key=m.Groups[2].Value;
                string hex=m.Groups[3].Value; var bytes=new byte[hex.Length/2]; for(int j=0;j<bytes.Length;j++) bytes[j]=Convert.ToByte(hex.Substring(j*2,2),16);
                // A row needs two to six bytes, counting its trailing checksum byte.
                if(bytes.Length<2||bytes.Length>6||Check(key,bytes)!=bytes[bytes.Length-1]) throw new InvalidDataException("Checksum ไม่ถูกต้อง: "+line.Substring(0,7));
                if(data.ContainsKey(key)) throw new InvalidDataException("พบรายการซ้ำ: "+key); data.Add(key,bytes); original.Add(key,(byte[])bytes.Clone()); positions.Add(key,i);
            }
            if(data.Count==0) throw new InvalidDataException("ไม่พบข้อมูล");
        }
        public void Bits(int block,int row,int offset,int mask,int value){
            // Rejecting offsets at or past the last byte keeps callers from writing the checksum
            // byte.
            string key=Key(block,row); if(!data.ContainsKey(key)||offset>=data[key].Length-1) throw new InvalidDataException("ไม่พบรายการที่ต้องใช้: "+Module+" "+block+"-"+row);
            // Bits outside mask are kept: Bits(4,25,2,48,16) clears bits 4 and 5 of byte 2, then
            // sets bit 4.
            data[key][offset]=(byte)((data[key][offset]&~mask)|(value&mask));
        }
        public int ReadBits(MazdaFeature f){
            string key=Key(f.Block,f.Row); if(!data.ContainsKey(key)||f.Offset>=data[key].Length-1) return -1;
            return (data[key][f.Offset]&f.Mask)>>f.Shift;
        }
        public bool Has(int block,int row){return data.ContainsKey(Key(block,row));}
        public void QuickOff(bool stop,bool loop){
            if(Module=="IC"){ if(stop){Bits(1,1,2,16,0);if(Has(4,36))Bits(4,36,3,4,0);} if(loop)Bits(4,25,2,48,16); }
            else if(Module=="SSU"){ if(stop)Bits(1,1,1,16,0); }
        }
        private bool Changed(string key){ return !data[key].SequenceEqual(original[key]); }
        public string Output(){
            // With no edits, the input comes back unchanged, original line endings included.
            if(!data.Keys.Any(Changed))return originalText;
            // Rows 1 to n must all exist, where n is 53 when row 29 exists and 28 otherwise, and
            // every row except the last must hold six bytes. Their data bytes, minus the first two
            // of row 1, are summed, and the sum is stored high byte first in those two bytes.
            if(Module=="IC" && data.Keys.Any(k=>Number(k.Substring(0,2))==4 && Changed(k))){ int n=Has(4,29)?53:28;int sum=0; for(int r=1;r<=n;r++){string k=Key(4,r); if(!data.ContainsKey(k))throw new InvalidDataException("IC Block 4 ไม่ครบตามรูปแบบ Excel");byte[] b=data[k]; int need=r==n?(n==53?5:2):6; if(b.Length!=need)throw new InvalidDataException("ความยาว IC Block 4 ไม่ตรง Excel"); for(int i=r==1?2:0;i<b.Length-1;i++)sum+=b[i];}byte[] first=data[Key(4,1)]; first[0]=(byte)(sum>>8);first[1]=(byte)sum; }
            foreach(var pair in data){ if(!Changed(pair.Key))continue; var b=pair.Value; b[b.Length-1]=(byte)Check(pair.Key,b);lines[positions[pair.Key]]=(Module=="IC"?"720":"731")+pair.Key+BitConverter.ToString(b).Replace("-",""); }
            return string.Join("\r\n",lines)+"\r\n";
        }
    }
}
