/*
 * Loads text patch files (*.py) into a list, checks their header lines, and writes a patched copy
 * of an original binary. Loading takes one of two paths: a catalog file whose entries are checked
 * against SHA-256 hashes, or a plain scan of a folder tree. Both paths then run LoadConfirmed,
 * which swaps EGR-stage entries for some ECU ids with bundled reference files. Export checks the
 * original image and the patch text again, then writes through a temporary file. Sid209Groups
 * gives code-to-group filters that other modules use.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TortaTra {
public static class Sid209Groups {
  public const string SylphyAction = "SYLPHY_CATEGROFF";
  public static readonly int[] Egr = {0x400,0x401,0x402,0x403,0x404,0x405,0x406,0x407,0x408,0x409,0x40A,0x40B,0x40C,0x40D,0x40E,0x40F,0x41A,0x41B,0x41C,0x41D,0x41E,0x42E,0x42F,0x44A,0x44B,0x44C,0x44D,0x44E,0x45A,0x45B,0x45C,0x45D,0x45E,0x45F,0x46C,0x46D,0x46E,0x46F,0x486,0x487,0x488,0x489,0x490,0x49A,0x49B,0x49C,0x49D,0x49E,0x4CE,0x4CF,0x4D0,0x4D1,0x4D2,0x4E5,0x4E6,0x4E7,0x4E8,0x4E9,0x213B,0x213C,0x213D,0x2141,0x2142,0x2143,0x2144,0x2145,0x2380,0x2381,0x2382,0x2383,0x2384,0x2385,0x2386,0x2387,0x2388,0x2389,0x23E1,0x23E2,0x23E3,0x23E4,0x23E5,0x23E6,0x23E7,0x23E8,0x240F,0x2413,0x241F,0x2457,0x245A,0x245B,0x245C,0x245D,0x248E,0x248F,0x2490,0x2491,0x2492,0x2493,0x2494,0x2495,0x2496,0x2497,0x2498,0x2499,0x249A,0x249B,0x24C4,0x24C5,0x26FB,0x26FC};
  public static readonly int[] GlowPlug = {0x380,0x670,0x671,0x672,0x673,0x674,0x675,0x676,0x677,0x678,0x683,0x684};
  static readonly int[] SylphyCodes = {0x420,305,49,55,306,307,311,312,313,1541,0xD001,0xD000};

  /// <summary>
  /// Unknown groups return false. "MISFIRE" and "GLOWPLUG" both go through Includes with
  /// "GLOWPLUG", so 0x305 matches either one because it lies in the 0x300–0x30C range.
  /// </summary>
  public static bool Np300Includes(int code,string group){
    switch(group){ case "DPF": return MazdaDpfProcessor.IncludesDpfCode(code);
      case "MISFIRE": case "GLOWPLUG": return Includes(code,"GLOWPLUG");
      case "CAT": case "O2": case "EGR": return MazdaSystemGroups.Includes(group,code);
      default: return false; }
  }

  /// <summary>
  /// Any action other than the two special ones is returned unchanged as its own label.
  /// </summary>
  public static string NissanLabel(string action){ return action=="GLOWPLUG"?"หัวเผา GLOW PLUG":(action==SylphyAction?"CATEGROFF Sylphy (ตามตัวอย่าง)":action); }

  /// <summary>
  /// The SylphyAction group checks only the SylphyCodes table. "REMAP" never matches. Other groups
  /// use MazdaSystemGroups, and "EGR" or "ALL" also accept 0x1402.
  /// </summary>
  public static bool NissanIncludes(int code,string group){
    return group==SylphyAction ? Array.IndexOf(SylphyCodes,code)>=0
      : (group!="REMAP" && (MazdaSystemGroups.Includes(group,code) || ((group=="EGR" || group=="ALL") && code==0x1402)));
  }

  /// <summary>
  /// "MISFIRE" and "GLOWPLUG" return the same set: the range check plus the GlowPlug table. Any
  /// other group, including "CAT", gives false.
  /// </summary>
  public static bool Includes(int code,string group) {
    bool isEgr = Array.IndexOf(Egr,code)>=0;
    bool isCat = (code>=0x300 && code<=0x30C) || code==0x313 || code==0x314 || code==0x316;
    bool isOther = isCat || Array.IndexOf(GlowPlug,code)>=0;
    if (group=="EGR") return isEgr;
    if (group=="MISFIRE" || group=="GLOWPLUG") return isOther;
    if (group=="BOTH") return isEgr || isOther;
    return false;
  }
}

public class ClientPatch { public string Path,Text,Hash,Brand,Model,Ecu,Stage,Crc,OriginalHash;
  /// <summary>
  /// Returns false for a null image. The CRC must match, but the SHA-256 is compared only when an
  /// ORIGINAL_SHA256 header was present.
  /// </summary>
  public bool Matches(byte[] original) { return original!=null && Crc==PatchCodec.Crc(original) && (string.IsNullOrEmpty(OriginalHash) || OriginalHash==PatchCodec.Sha(original)); } }

public class ClientLibrary {
  public string Root;
  public List<ClientPatch> Files=new List<ClientPatch>();
  public List<string> Errors=new List<string>();

  /// <summary>
  /// Failures in the directory check, the catalog read or the file-count cap abort the whole load.
  /// A failure in a single file is only added to Errors.
  /// </summary>
  public static ClientLibrary Load(string root, bool managed) {
    var l=new ClientLibrary{Root=Path.GetFullPath(root)};
    if (!Directory.Exists(root)) throw new DirectoryNotFoundException("ไม่พบโฟลเดอร์คลังไฟล์");
    if (managed) {
      Catalog c; using(var xs=File.OpenRead(Path.Combine(root,"catalog.xml"))) c=(Catalog)new XmlSerializer(typeof(Catalog)).Deserialize(xs);
      foreach(var e in c.Files.Where(x=>Path.GetExtension(x.Name).Equals(".py",StringComparison.OrdinalIgnoreCase))) { try {
        // The blob must be a bare file name, so the combined path stays directly inside the files
        // folder.
        if(string.IsNullOrEmpty(e.Blob) || Path.GetFileName(e.Blob)!=e.Blob) throw new InvalidDataException("ตำแหน่งไฟล์ไม่ถูกต้อง");
        var p=Path.Combine(root,"files",e.Blob);
        if(Store.Hash(p)!=e.Hash) throw new InvalidDataException("ไฟล์ในคลังไม่ตรงกับ SHA-256");
        l.Add(p,e.Name,e.Brand,e.Model);
      } catch(Exception ex){ l.Errors.Add(e.Name+": "+ex.Message); } }
    } else {
      string[] files=Directory.GetFiles(root,"*.py",SearchOption.AllDirectories);
      if(files.Length>5000) throw new InvalidDataException("กรุณาเลือกโฟลเดอร์ย่อยที่มีแพตช์ไม่เกิน 5,000 ไฟล์");
      // The brand comes from the root path text: a fixed label if it contains the substring,
      // otherwise an unnamed-brand label.
      foreach(var f in files) try { l.Add(f,Path.GetFileName(f),root.IndexOf("isuzu",StringComparison.OrdinalIgnoreCase)>=0?"ISUZU":"ไม่ระบุยี่ห้อ","");} catch(Exception ex){ l.Errors.Add(Path.GetFileName(f)+": "+ex.Message);}
    }
    // Runs after either mode, so its removals apply to entries from both.
    l.LoadConfirmed();
    return l;
  }

  void LoadConfirmed() {
    string dir=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"confirmed-library");
    string[][] profiles={new[]{"98160137","5e9efcc5a123d45a00ae858653a36d81932a51215bc09df6e36a5dbfcb5f5aff","23fb1577818216843f73591506457f2af89324bcc7883cc7ae525cc88ec330e5"},new[]{"98223035","ab09b12264e08993d8f6ab8fb8dedd549152901dd65054b72a8d0b07b46bc930","acc58781faf1a324a02c23ee2abc27384148bf7bc4da04e4d5ac00e7c666a667"}};
    foreach(var profile in profiles) {
      // Matching entries are removed before the bundled file is read, so they stay removed even if
      // that file then fails its checks.
      Files.RemoveAll(p=>p.Ecu==profile[0] && p.Stage.IndexOf("EGR",StringComparison.OrdinalIgnoreCase)>=0);
      string path=Path.Combine(dir,profile[0]+".py");
      try {
        string text=File.ReadAllText(path);
        if(Header(text,"ECU_ID")!=profile[0] || Header(text,"ORIGINAL_SHA256")!=profile[1] || Header(text,"TARGET_SHA256")!=profile[2]) throw new InvalidDataException("ไฟล์อ้างอิงไม่ตรงกับรุ่นที่ตรวจยืนยัน");
        Add(path,"EGR_OFF_CONFIRMED.py","ISUZU","");
        // Add appends, so the last item is the entry just added.
        Files[Files.Count-1].Stage="EGR_OFF_CONFIRMED";
      } catch(Exception e){ Errors.Add(profile[0]+": "+e.Message); }
    }
  }

  void Add(string path,string name,string brand,string model) {
    // The size cap is 64 MiB (64 × 1024 × 1024 bytes).
    var info=new FileInfo(path); if(info.Length>67108864L) throw new InvalidDataException("แพตช์ใหญ่เกินขนาดที่รองรับ");
    string text=File.ReadAllText(path), ecu=Header(text,"ECU_ID"), crc=Header(text,"ORIGINAL_CRC32");
    // Missing headers come back as "", which fails both patterns. The CRC must be exactly eight
    // uppercase hex digits.
    if(!Regex.IsMatch(ecu,@"\A[A-Za-z0-9_-]{1,64}\z")||!Regex.IsMatch(crc,@"\A[0-9A-F]{8}\z")) throw new InvalidDataException("ไม่พบเบอร์ ECU / CRC32 ในรูปแบบที่รองรับ");
    // Hash covers the UTF-8 text, which lets Export detect later edits. Stage drops a trailing
    // _CRC suffix, so "EGR_OFF_CRC1A2B3C4D.py" gives "EGR_OFF".
    Files.Add(new ClientPatch{Path=path,Text=text,Hash=PatchCodec.Sha(Encoding.UTF8.GetBytes(text)),Brand=brand,Model=model,Ecu=ecu,Crc=crc,Stage=Regex.Replace(Path.GetFileNameWithoutExtension(name),"_CRC[0-9A-Fa-f]{8}$",""),OriginalHash=Header(text,"ORIGINAL_SHA256")});
  }
  /// <summary>
  /// Returns the trimmed value of the first line of the form "# KEY: value", or "" when there is
  /// none.
  /// </summary>
  internal static string Header(string text,string key) { Match m=Regex.Match(text,"(?m)^# "+key+": ([^\\r\\n]+)\\r?$"); return m.Success?m.Groups[1].Value.Trim():""; }

  public void Export(ClientPatch patch, string originalPath, byte[] original, string destination) {
    // ClientPatch does not override Equals, so this is a reference check against this library's
    // own entries.
    if(!Files.Contains(patch)) throw new InvalidDataException("รายการไม่อยู่ในคลังที่เลือก");
    // Rehashing the file on disk catches an original that changed after it was read into memory.
    if(!patch.Matches(original) || PatchCodec.Sha(PatchCodec.ReadBin(originalPath))!=PatchCodec.Sha(original)) throw new InvalidDataException("ไฟล์ออริไม่ตรงกับแพตช์ หรือถูกเปลี่ยนหลังเปิด กรุณาเปิดใหม่");
    if(PatchCodec.Sha(Encoding.UTF8.GetBytes(File.ReadAllText(patch.Path)))!=patch.Hash) throw new InvalidDataException("แพตช์เปลี่ยนหลังโหลด กรุณาโหลดคลังใหม่");
    string target=Path.GetFullPath(destination);
    // The output may not go into the library or application folders, overwrite the original, or
    // replace any existing file.
    if(Store.Within(target,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"confirmed-library"))||Store.Within(target,Root)||Store.Within(target,Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"data"))||Store.Within(target,@"C:\Program Files\AUTOFLASHER")||Store.Within(target,@"C:\Program Files (x86)\AUTOFLASHER")||target.Equals(Path.GetFullPath(originalPath),StringComparison.OrdinalIgnoreCase)||File.Exists(target)) throw new IOException("เลือกชื่อไฟล์ใหม่ นอกคลังข้อมูลและโฟลเดอร์ AUTOFLASHER");
    byte[] outBytes=PatchCodec.Apply(original,patch.Text); string tmp=target+"."+Guid.NewGuid().ToString("N")+".tmp";
    // CreateNew fails if the temporary name already exists. Flush(true) pushes the data to disk
    // before it is hashed back.
    try { using(var fs=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { fs.Write(outBytes,0,outBytes.Length); fs.Flush(true); }
      // File.Move throws if the target appeared in the meantime. The finally block deletes the
      // temporary file on any failure, and after a successful move it no longer exists.
      if(Store.Hash(tmp)!=PatchCodec.Sha(outBytes)) throw new IOException("ตรวจสอบไฟล์ที่บันทึกไม่ผ่าน"); File.Move(tmp,target); } finally { if(File.Exists(tmp)) File.Delete(tmp); }
  }
}
}
