/*
 * Models catalogue entries as sky objects. The base class holds a name, right ascension,
 * declination and constellation as plain strings. The Messier, Ngc and Star subclasses only fill
 * those four properties from their constructors, storing values as given. The parameterless Star
 * constructor leaves all four null.
 */
using System.Xml.XPath;

namespace ASTROMIRA_WPF
{
    class Messier:SkyObject
    {
        public Messier(string name, string RA, string DEC, string constellation)
        {
            _name = name;
            _RA = RA;
            _DEC = DEC;
            _Constellation = constellation;
        }
    }

    class Ngc:SkyObject
    {
        public Ngc(string name, string ra, string dec, string constellation)
        {
            _name = name;
            _RA = ra;
            _DEC = dec;
            _Constellation = constellation;
        }
    }

    class SkyObject
    {                
        public string _name { get; set; }
        public string _RA { get; set; }
        public string _DEC { get; set; }
        public string _Constellation { get; set; }
    }

    class Star : SkyObject
    {
        public Star()
        {
        }
        public Star(string name, string RA, string DEC, string constellation)
        {                        
            _name = name;
            _RA = RA;
            _DEC = DEC;
            _Constellation = constellation;
        }
    }
}
