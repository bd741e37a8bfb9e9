/*
 * Names the kinds of event the audit log records, for masking and profiles.
 */
namespace DalmeBex.Models;

public enum AuditAction { Apply, Remove, ProfileSaved, ProfileDeleted, ProfileImported }
