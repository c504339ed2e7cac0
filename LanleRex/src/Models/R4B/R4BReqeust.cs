/*
 * Describe the XML request envelope for the terminal API: a Request root with Client attributes,
 * an Auth token, and an Actions block whose R4B element holds the operation to run. The object
 * tree is turned into text by XmlSerializer, for example through Base.SerializeToXmlString.
 * XmlSerializer leaves out members that are null, so filling one operation property of R4BRequest
 * yields one operation element.
 */
using System.Xml.Serialization;

namespace LanleRex.Models.R4B
{
    /// <summary>
    /// The namespace set here is the default for the whole document, since no child element names
    /// its own.
    /// </summary>
    [XmlRoot(ElementName = "Request", Namespace = "http://zalderen/terminalapi")]
    public class R4BReqeust
    {

        [XmlElement(ElementName = "Client")]
        public Client Client { get; set; }

        [XmlElement(ElementName = "Auth")]
        public Auth Auth { get; set; }

        [XmlElement(ElementName = "Actions")]
        public Actions Actions { get; set; }
    }

    /// <summary>
    /// XmlRoot on this and the other inner classes only matters when one of them is serialized on
    /// its own; as members, their element names come from the XmlElement attributes.
    /// </summary>
    [XmlRoot(ElementName = "Client")]
    public class Client
    {

        [XmlAttribute(AttributeName = "ClientSoftware")]
        public string ClientSoftware { get; set; }

        [XmlAttribute(AttributeName = "Culture")]
        public string Culture { get; set; }

        [XmlAttribute(AttributeName = "IP")]
        public string IP { get; set; }

        [XmlAttribute(AttributeName = "DeviceInfo")]
        public string DeviceInfo { get; set; }

        [XmlAttribute(AttributeName = "OS")]
        public string OS { get; set; }

        [XmlAttribute(AttributeName = "DeviceId")]
        public string DeviceId { get; set; }
    }

    [XmlRoot(ElementName = "Auth")]
    public class Auth
    {

        [XmlAttribute(AttributeName = "Token")]
        public string Token { get; set; }
    }

    [XmlRoot(ElementName = "R4B")]
    public class R4BRequest
    {
        [XmlElement(ElementName = "LoginRequest")]
        public LoginRequest LoginRequest { get; set; }

        [XmlElement(ElementName = "GetUserCertificates")]
        public GetUserCertificates GetUserCertificates { get; set; }

        [XmlElement(ElementName = "ChangePassword")]
        public ChangePassword ChangePassword { get; set; }

        /// <summary>
        /// This call carries no data of its own; null leaves the element out.
        /// </summary>
        [XmlElement(ElementName = "RefreshToken")]
        public object RefreshToken { get; set; }

        [XmlElement(ElementName = "R4BUserCertificate")]
        public R4BUserCertificate R4BUserCertificate { get; set; }

    }

    [XmlRoot(ElementName = "Actions")]
    public class Actions
    {

        [XmlElement(ElementName = "R4B")]
        public R4BRequest R4B { get; set; }
    }

    [XmlRoot(ElementName = "LoginRequest")]
    public class LoginRequest
    {

        [XmlElement(ElementName = "Login")]
        public string Login { get; set; }

        [XmlElement(ElementName = "PasswordHash")]
        public string PasswordHash { get; set; }
    }

    [XmlRoot(ElementName = "GetUserCertificates")]
    public class GetUserCertificates
    {

        /// <summary>
        /// Value types are always written, so an unset ID goes out as 0 rather than being omitted.
        /// </summary>
        [XmlElement(ElementName = "R4BUserID")]
        public int R4BUserID { get; set; }
    }

    [XmlRoot(ElementName = "ChangePassword")]
    public class ChangePassword
    {

        [XmlElement(ElementName = "OldPasswordHash")]
        public string OldPasswordHash { get; set; }

        [XmlElement(ElementName = "NewPasswordHash")]
        public string NewPasswordHash { get; set; }
    }

    [XmlRoot(ElementName = "AssignDeviceToCertificate")]
    public class AssignDeviceToCertificate
    {

        [XmlAttribute(AttributeName = "ID")]
        public int ID { get; set; }

        /// <summary>
        /// Written as an attribute, and being required it must be set in every object initializer.
        /// </summary>
        [XmlAttribute(AttributeName = "InstalledBy")]
        public required string InstalledBy { get; set; }
    }

    [XmlRoot(ElementName = "R4BUserCertificate")]
    public class R4BUserCertificate
    {

        [XmlElement(ElementName = "AssignDeviceToCertificate")]
        public AssignDeviceToCertificate AssignDeviceToCertificate { get; set; }

        [XmlElement(ElementName = "GetCertificate")]
        public GetCertificate GetCertificate { get; set; }

        [XmlElement(ElementName = "CreateOrder")]
        public CreateOrder CreateOrder { get; set; }
    }

    [XmlRoot(ElementName = "GetCertificate")]
    public class GetCertificate
    {

        [XmlAttribute(AttributeName = "ID")]
        public int ID { get; set; }
    }

    [XmlRoot(ElementName = "CreateOrder")]
    public class CreateOrder
    {

        [XmlAttribute(AttributeName = "PasswordHash")]
        public string PasswordHash { get; set; }
    }

}
