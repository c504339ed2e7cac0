/*
 * Map the XML reply of the terminal API onto objects for XmlSerializer to read. The Response root
 * holds error attributes and a Data element whose R4B child carries the result of the operation
 * that was called, while the properties for other operations stay null. Each result class reads
 * the element named after its operation, so LoginResponse reads the LoginRequest element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanleRex.Models.R4B
{
    /// <summary>
    /// Deserialization needs the root element to be Response in this namespace; any other root
    /// makes XmlSerializer throw InvalidOperationException.
    /// </summary>
    [XmlRoot(ElementName = "Response", Namespace = "http://zalderen/terminalapi")]
    public class R4BResponse
    {
        [XmlElement(ElementName = "Data")]
        public Data Data { get; set; }

        /// <summary>
        /// An absent attribute leaves the int at 0, so a missing ErrorCode reads the same as a zero
        /// one.
        /// </summary>
        [XmlAttribute(AttributeName = "ErrorCode")]
        public int ErrorCode { get; set; }

        [XmlAttribute(AttributeName = "ErrorText")]
        public string? ErrorText { get; set; }

        [XmlAttribute(AttributeName = "Message")]
        public string? Message { get; set; }
    }

    [XmlRoot(ElementName = "R4B")]
    public class R4B
    {
        [XmlElement(ElementName = "LoginRequest")]
        public LoginResponse LoginRequest { get; set; }

        [XmlElement(ElementName = "GetUserCertificates")]
        public UserCertificates GetUserCertificates { get; set; }

        [XmlElement(ElementName = "RefreshToken")]
        public RefreshToken RefreshToken { get; set; }

        [XmlElement(ElementName = "GetCertificate")]
        public GetCertificateResponse GetCertificate { get; set; }

        [XmlElement(ElementName = "CreateOrder")]
        public CreateOrderResponse CreateOrder { get; set; }
    }


    [XmlRoot(ElementName = "Data")]
    public class Data
    {
        [XmlElement(ElementName = "R4B")]
        public R4B R4B { get; set; }
    }
    #region LoginRequest

    [XmlRoot(ElementName = "AuthToken")]
    public class AuthToken
    {

        [XmlElement(ElementName = "TokenValue")]
        public string TokenValue { get; set; }

        [XmlElement(ElementName = "UserID")]
        public int UserID { get; set; }

        [XmlElement(ElementName = "R4BID")]
        public int R4BID { get; set; }

        [XmlElement(ElementName = "Type")]
        public int Type { get; set; }

        /// <summary>
        /// DateTime elements must hold XML dateTime text; any other form makes the whole
        /// deserialization fail.
        /// </summary>
        [XmlElement(ElementName = "ExpirationDate")]
        public DateTime ExpirationDate { get; set; }

        [XmlElement(ElementName = "CreatedDate")]
        public DateTime CreatedDate { get; set; }
    }

    [XmlRoot(ElementName = "UserInfo")]
    public class UserInfo
    {

        [XmlElement(ElementName = "Username")]
        public string Username { get; set; }

        [XmlElement(ElementName = "IsAuth")]
        public bool IsAuth { get; set; }

        /// <summary>
        /// Carried as plain text in the reply; nothing here decodes or checks it.
        /// </summary>
        [XmlElement(ElementName = "PrivateKey")]
        public string PrivateKey { get; set; }
    }

    [XmlRoot(ElementName = "LoginRequest")]
    public class LoginResponse
    {

        /// <summary>
        /// Read from an attribute on the LoginRequest element, unlike the token and user info,
        /// which are child elements.
        /// </summary>
        [XmlAttribute(AttributeName = "ConfigurationData")]
        public string ConfigurationData { get; set; }

        [XmlElement(ElementName = "AuthToken")]
        public AuthToken AuthToken { get; set; }

        [XmlElement(ElementName = "UserInfo")]
        public UserInfo UserInfo { get; set; }
    }

    #endregion

    #region GetUserCertificates
    [XmlRoot(ElementName = "Certificate")]
    public class R4bCertificate
    {

        [XmlElement(ElementName = "CertificateID")]
        public int CertificateID { get; set; }

        [XmlElement(ElementName = "CertificateData")]
        public string CertificateData { get; set; }

        [XmlElement(ElementName = "IssuedDate")]
        public DateTime IssuedDate { get; set; }

        [XmlElement(ElementName = "ExpirationDate")]
        public DateTime ExpirationDate { get; set; }

        [XmlElement(ElementName = "IssuedBy")]
        public string IssuedBy { get; set; }

        [XmlElement(ElementName = "CertificateSN")]
        public string CertificateSN { get; set; }

        /// <summary>
        /// Read as an XML boolean, so only true, false, 1 or 0 are accepted.
        /// </summary>
        [XmlElement(ElementName = "State")]
        public bool State { get; set; }
        [XmlElement(ElementName = "InstalledBy")]
        public string InstalledBy { get; set; }

    }

    [XmlRoot(ElementName = "GetUserCertificates")]
    public class UserCertificates
    {

        /// <summary>
        /// XmlElement on a list maps each Certificate element directly under GetUserCertificates to
        /// one item, with no wrapping element.
        /// </summary>
        [XmlElement(ElementName = "Certificate")]
        public List<R4bCertificate> Certificates { get; set; }
    }

    #endregion

    #region RefreshToken

    [XmlRoot(ElementName = "RefreshToken")]
    public class RefreshToken
    {

        [XmlElement(ElementName = "NewToken")]
        public string NewToken { get; set; }

        [XmlElement(ElementName = "ExpirationDate")]
        public DateTime ExpirationDate { get; set; }
    }
    #endregion

    #region GetCertificate

    [XmlRoot(ElementName = "GetCertificate")]
    public class GetCertificateResponse
    {

        /// <summary>
        /// Null when the reply has no Certificate element.
        /// </summary>
        [XmlElement(ElementName = "Certificate")]
        public R4bCertificate? Certificate { get; set; }
    }
    #endregion

    #region CreateOrder
    [XmlRoot(ElementName = "CreateOrder")]
    public class CreateOrderResponse
    {

        /// <summary>
        /// Each is null when the reply leaves the matching element out.
        /// </summary>
        [XmlElement(ElementName = "PosCode")]
        public string? PosCode { get; set; }

        [XmlElement(ElementName = "GlobalSecretKey")]
        public string? GlobalSecretKey { get; set; }

    }
    #endregion
}
