/*
 * Enums backed by byte that match code-list columns; any value from 0 to 255 can be cast to them,
 * whether named or not. Most declare no members, so the code reaches their values only by casting;
 * only eRoutaType (0 and 1) and eMustekType (23) name any.
 */
namespace RenreNor.Data.Models.Types
{
    // Code lists stored as tinyint columns; only the members the code names are listed.
    public enum ePlatebniBranaType : byte { }
    public enum eDopravceType : byte { }
    public enum eAkcePouzitiType : byte { }
    public enum eRoutaType : byte { Bez = 0, Routa = 1 }
    public enum eZboziType : byte { }
    public enum eVlastnostiType : byte { }
    public enum eStitkyType : byte { }
    public enum eStitkyUmisteniType : byte { }
    public enum eSmlouvyDruhType : byte { }
    public enum eSmlouvyStavType : byte { }
    public enum eSazbaDPHType : byte { }
    public enum eSablonaType : byte { }
    public enum ePohlaviType : byte { }
    public enum eMustekType : byte { _023 = 23 }
    public enum eAkceType : byte { }
    public enum eAkceSlevaType : byte { }
    public enum eAkceKlientType : byte { }
    public enum eAkceVoucherType : byte { }
    public enum eAkceZboziType : byte { }
}
