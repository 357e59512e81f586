/*
 * Defines exception types that each implement IDPSException and report a fixed ErrorTypeSOLROTIA
 * value through ErrorType, so a handler can branch on that enum instead of on the concrete type.
 * Each passes a fixed Italian message to the Exception base constructor, and none takes an inner
 * exception. An empty internal StructEnum class sits alongside them.
 */
namespace RENVITIX.Common
{
    using System;

    public class ChangeFingerPrintException : Exception, IDPSException
    {
        public ErrorTypeSOLROTIA ErrorType
        {
            // The getter reads no state, so every instance of a given type reports the same enum
            // member.
            get { return ErrorTypeSOLROTIA.ChangeFingerPrintException; }
        }

        public ChangeFingerPrintException() : base("I dati inviati con la richiesta non sono coerenti rispetto a quelli presenti in archivio")
        {
        }
    }

    public class ConfigDeliveryExeption : Exception, IDPSException
    {
        public ErrorTypeSOLROTIA ErrorType
        {
            get { return ErrorTypeSOLROTIA.ConfigDeliveryExeption; }
        }

        public ConfigDeliveryExeption() : base("Certificato in consegna")
        {
        }
    }

    public class ConfigDisabledException : Exception, IDPSException
    {
        public ErrorTypeSOLROTIA ErrorType
        {
            get { return ErrorTypeSOLROTIA.ConfigDisabledException; }
        }

        public ConfigDisabledException() : base("Il contratto risulta non attivo")
        {
        }
    }

    public class ConfigErrorException : Exception, IDPSException
    {
        public ErrorTypeSOLROTIA ErrorType
        {
            get { return ErrorTypeSOLROTIA.ConfigErrorException; }
        }

        public ConfigErrorException() : base("Contratto errato")
        {
        }

        /// <summary>
        /// Appends msg after the same prefix the parameterless constructor uses, with one space
        /// between them. A null msg formats as an empty string, which leaves a trailing space.
        /// </summary>
        public ConfigErrorException(string msg) : base(string.Format("Contratto errato {0}", msg))
        {
        }
    }

    public class ConfigNotFoundException : Exception, IDPSException
    {
        public ErrorTypeSOLROTIA ErrorType
        {
            get { return ErrorTypeSOLROTIA.ConfigNotFoundException; }
        }

        public ConfigNotFoundException() : base("Nessuna informazione trovata relativa al contratto richiesto")
        {
        }
    }

    public class CustomerInvalidDataException : Exception, IDPSException
    {
        public ErrorTypeSOLROTIA ErrorType
        {
            get { return ErrorTypeSOLROTIA.CustomerInvalidDataException; }
        }

        public CustomerInvalidDataException() : base("Anagrafica non presente")
        {
        }
    }

    public class SecretCodeInvalidException : Exception, IDPSException
    {
        public ErrorTypeSOLROTIA ErrorType
        {
            get { return ErrorTypeSOLROTIA.SecretCodeInvalidException; }
        }

        public SecretCodeInvalidException() : base("Codice PIN errato")
        {
        }
    }

    internal class StructEnum
    {

    }

}
