namespace wellaDex.Common
{
    /// <summary>
    /// The document sent to the Portasignatures API: the socket id and its shape.
    /// </summary>
    public class Documento<T, S>
    {
        public T socket_id { get; set; }
        public S shape { get; set; }

        public Documento(T socket_id, S shape)
        {
            this.socket_id = socket_id;
            this.shape = shape;
        }
    }

    /// <summary>
    /// The shape of a document: the DNI read from the certificate.
    /// </summary>
    public class DocumentoShape<T>
    {
        public T dni { get; set; }

        public DocumentoShape(T dni)
        {
            this.dni = dni;
        }
    }
}
