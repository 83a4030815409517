/*
 * Lists template resolution failures: a missing template, or an unclassified error.
 */
namespace LANDETRO.Common.Utilities.TemplateResolver
{
    public enum TemplateResolverErrors
    {
        TemplateNotFound,
        Unknown
    }
}
