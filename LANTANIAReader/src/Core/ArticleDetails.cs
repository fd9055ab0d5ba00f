/*
 * Carries the version, revision, source link, figures and attachments of an article.
 */
namespace LANTANIA.Reader.Core;

public sealed record ArticleDetails(string ContentID, string Version, string Revision, string OriginalURL, Diagram[] Figures, Attachment[] Attachments);
