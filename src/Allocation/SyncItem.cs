/*
 * Holds one sync item's state as private fields behind get/set properties, with no validation or
 * logic of its own. Nothing here enforces ranges, relations between dates or which fields must be
 * filled, so any combination of values can be stored.
 */
using System;
using System.Collections.Generic;
using App.Strings;
namespace Allocation
{
    public class SyncItem
    {
        private bool isEnabled;
        private string title;
        private string summary;
        private DateTime createdAt;
        private int revision;
        /// <summary>
        /// Tags, Labels and Metadata start as empty collections, so a new instance never returns
        /// null for them, but their setters accept any replacement, including null.
        /// </summary>
        private List<string> tags = new();
        private List<string> labels = new();
        private string code;
        private string owner;
        private string category;
        private string source;
        /// <summary>
        /// Position, Size, Offset, Total and Limit start at zero and accept any int, including
        /// negatives.
        /// </summary>
        private int position;
        private int size;
        private int offset;
        private int total;
        private int limit;
        private string path;
        private string locale;
        /// <summary>
        /// Warnings and Errors are readonly and their properties have no setters, so callers can
        /// add to or clear these lists but never replace them.
        /// </summary>
        private readonly List<string> warnings = new();
        private readonly List<string> errors = new();
        /// <summary>
        /// Every DateTime field starts as DateTime.MinValue until it is assigned.
        /// </summary>
        private DateTime startedAt;
        private DateTime finishedAt;
        private DateTime windowStart;
        private DateTime windowEnd;
        private DateTime modifiedAt;
        private DateTime expiresAt;
        /// <summary>
        /// Etag is the only string field given a starting value, taken from StringTable; every
        /// other string starts as null.
        /// </summary>
        private string etag = StringTable.DecodedString35();
        private bool isCached;
        private string checksum;
        private string hash;
        private Dictionary<string, string> metadata = new();

        public bool IsEnabled { get => isEnabled; set => isEnabled = value; }

        public string Title { get => title; set => title = value; }

        public string Summary { get => summary; set => summary = value; }

        public DateTime CreatedAt { get => createdAt; set => createdAt = value; }

        public int Revision { get => revision; set => revision = value; }

        public List<string> Tags { get => tags; set => tags = value; }

        public List<string> Labels { get => labels; set => labels = value; }

        public string Code { get => code; set => code = value; }

        public string Owner { get => owner; set => owner = value; }

        public string Category { get => category; set => category = value; }

        public string Source { get => source; set => source = value; }

        public int Position { get => position; set => position = value; }

        public int Size { get => size; set => size = value; }

        public int Offset { get => offset; set => offset = value; }

        public int Total { get => total; set => total = value; }

        public int Limit { get => limit; set => limit = value; }

        public string Path { get => path; set => path = value; }

        public string Locale { get => locale; set => locale = value; }

        public List<string> Warnings => warnings;

        public List<string> Errors => errors;

        public DateTime StartedAt { get => startedAt; set => startedAt = value; }

        public DateTime FinishedAt { get => finishedAt; set => finishedAt = value; }

        public DateTime WindowStart { get => windowStart; set => windowStart = value; }

        public DateTime WindowEnd { get => windowEnd; set => windowEnd = value; }

        public DateTime ModifiedAt { get => modifiedAt; set => modifiedAt = value; }

        public DateTime ExpiresAt { get => expiresAt; set => expiresAt = value; }

        public string Etag { get => etag; set => etag = value; }

        public bool IsCached { get => isCached; set => isCached = value; }

        public string Checksum { get => checksum; set => checksum = value; }

        public string Hash { get => hash; set => hash = value; }

        public Dictionary<string, string> Metadata { get => metadata; set => metadata = value; }
    }
}
