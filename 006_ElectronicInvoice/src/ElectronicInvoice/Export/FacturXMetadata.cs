/*
 * Produces the whole XMP packet as one string from an interpolated raw literal. The packet has
 * three parts: a PDF/A identification block, the block of fx properties, and the extension schema
 * that declares those properties. The namespace constant is inserted both as the fx prefix's
 * namespace and as the schema's namespaceURI, so the two always agree. Property renders one schema
 * entry per fx field.
 */
namespace ElectronicInvoice.Export;

/// <summary>
/// XMP-Beschreibungen, die eine Factur-X-PDF (PDF/A-3) tragen muss: das Factur-X-Schema, dessen PDF/A-Erweiterungsschema
/// und die PDF/A-3-Kennung. Die rdf:Description-Elemente werden in die Metadaten des Dokuments übernommen.
/// </summary>
internal static class FacturXMetadata
{
    /// <summary>
    /// Used in two places (the fx prefix binding and the schema's namespaceURI), so a change here
    /// changes both at once.
    /// </summary>
    private const string FacturX = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";

    /// <summary>
    /// A new string is built on each call. With a single '$', brace pairs are interpolation holes,
    /// so literal braces cannot appear in this text unless the '$' count is raised. The four
    /// properties declared in the schema match the four fx elements; a field added to one block
    /// needs a matching entry in the other.
    /// </summary>
    public static string Create() => $"""
        <x:xmpmeta xmlns:x="adobe:ns:meta/">
          <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
            <rdf:Description rdf:about="" xmlns:pdfaid="http://www.aiim.org/pdfa/ns/id/">
              <pdfaid:part>3</pdfaid:part>
              <pdfaid:conformance>B</pdfaid:conformance>
            </rdf:Description>
            <rdf:Description rdf:about="" xmlns:fx="{FacturX}">
              <fx:DocumentType>INVOICE</fx:DocumentType>
              <fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>
              <fx:Version>1.0</fx:Version>
              <fx:ConformanceLevel>EN 16931</fx:ConformanceLevel>
            </rdf:Description>
            <rdf:Description rdf:about="" xmlns:pdfaExtension="http://www.aiim.org/pdfa/ns/extension/" xmlns:pdfaSchema="http://www.aiim.org/pdfa/ns/schema#" xmlns:pdfaProperty="http://www.aiim.org/pdfa/ns/property#">
              <pdfaExtension:schemas>
                <rdf:Bag>
                  <rdf:li rdf:parseType="Resource">
                    <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>
                    <pdfaSchema:namespaceURI>{FacturX}</pdfaSchema:namespaceURI>
                    <pdfaSchema:prefix>fx</pdfaSchema:prefix>
                    <pdfaSchema:property>
                      <rdf:Seq>
                        {Property("DocumentFileName", "The name of the embedded XML document")}
                        {Property("DocumentType", "The type of the hybrid document in capital letters, e.g. INVOICE or ORDER")}
                        {Property("Version", "The actual version of the standard applying to the embedded XML document")}
                        {Property("ConformanceLevel", "The conformance level of the embedded XML document")}
                      </rdf:Seq>
                    </pdfaSchema:property>
                  </rdf:li>
                </rdf:Bag>
              </pdfaExtension:schemas>
            </rdf:Description>
          </rdf:RDF>
        </x:xmpmeta>
        """;

    /// <summary>
    /// Each entry declares its field as external Text. The name and description are inserted as
    /// they are, without XML escaping, so callers must pass text free of characters such as '&lt;'
    /// or '&amp;'.
    /// </summary>
    private static string Property(string name, string description)
        => $"<rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>{name}</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>{description}</pdfaProperty:description></rdf:li>";
}
