using System;
using System.Xml.Serialization;

namespace Resto.Front.Api.GlobalPayPlugin
{
    /// <summary>
    /// The terminal's slip: the XML the terminal answers to "TICKET", one RECEIPT a copy
    /// </summary>
    [Serializable]
    [XmlRoot("CREDIT_CARD_RECEIPT")]
    public class CREDIT_CARD_RECEIPT
    {
        [XmlElement("RECEIPT")]
        public CREDIT_CARD_RECEIPTRECEIPT[] RECEIPT { get; set; }
    }

    /// <summary>
    /// One copy of the slip; STYPE names it, such as MERCHANT or CUSTOMER
    /// </summary>
    [Serializable]
    public class CREDIT_CARD_RECEIPTRECEIPT
    {
        [XmlElement("LF")]
        public CREDIT_CARD_RECEIPTRECEIPTLF[] LF { get; set; }

        [XmlAttribute]
        public string STYPE { get; set; }
    }

    /// <summary>
    /// One line of the slip: its id, its name, its printed length and its text
    /// </summary>
    [Serializable]
    public class CREDIT_CARD_RECEIPTRECEIPTLF
    {
        [XmlAttribute]
        public string ID { get; set; }

        [XmlAttribute]
        public string ID_NAME { get; set; }

        [XmlAttribute]
        public string LEN { get; set; }

        [XmlText]
        public string Text { get; set; }
    }
}
