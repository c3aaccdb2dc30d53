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
        private List<string> tags = new();
        private List<string> labels = new();
        private string code;
        private string owner;
        private string category;
        private string source;
        private int position;
        private int size;
        private int offset;
        private int total;
        private int limit;
        private string path;
        private string locale;
        private readonly List<string> warnings = new();
        private readonly List<string> errors = new();
        private DateTime startedAt;
        private DateTime finishedAt;
        private DateTime windowStart;
        private DateTime windowEnd;
        private DateTime modifiedAt;
        private DateTime expiresAt;
        private string etag = StringTable.DecodedString35();
        private bool isCached;
        private string checksum;
        private string hash;
        private Dictionary<string, string> metadata = new();

        public bool IsEnabled() => isEnabled;

        public void IsEnabled(bool value)
        {
            isEnabled = value;
        }

        public string Title() => title;

        public void Title(string value)
        {
            title = value;
        }

        public string Summary() => summary;

        public void Summary(string value)
        {
            summary = value;
        }

        public DateTime CreatedAt() => createdAt;

        public void CreatedAt(DateTime value)
        {
            createdAt = value;
        }

        public int Revision() => revision;

        public void Revision(int value)
        {
            revision = value;
        }

        public List<string> Tags() => tags;

        public void Tags(List<string> value)
        {
            tags = value;
        }

        public List<string> Labels() => labels;

        public void Labels(List<string> value)
        {
            labels = value;
        }

        public string Code() => code;

        public void Code(string value)
        {
            code = value;
        }

        public string Owner() => owner;

        public void Owner(string value)
        {
            owner = value;
        }

        public string Category() => category;

        public void Category(string value)
        {
            category = value;
        }

        public string Source() => source;

        public void Source(string value)
        {
            source = value;
        }

        public int Position() => position;

        public void Position(int value)
        {
            position = value;
        }

        public int Size() => size;

        public void Size(int value)
        {
            size = value;
        }

        public int Offset() => offset;

        public void Offset(int value)
        {
            offset = value;
        }

        public int Total() => total;

        public void Total(int value)
        {
            total = value;
        }

        public int Limit() => limit;

        public void Limit(int value)
        {
            limit = value;
        }

        public string Path() => path;

        public void Path(string value)
        {
            path = value;
        }

        public string Locale() => locale;

        public void Locale(string value)
        {
            locale = value;
        }

        public List<string> Warnings() => warnings;

        public List<string> Errors() => errors;

        public DateTime StartedAt() => startedAt;

        public void StartedAt(DateTime value)
        {
            startedAt = value;
        }

        public DateTime FinishedAt() => finishedAt;

        public void FinishedAt(DateTime value)
        {
            finishedAt = value;
        }

        public DateTime WindowStart() => windowStart;

        public void WindowStart(DateTime value)
        {
            windowStart = value;
        }

        public DateTime WindowEnd() => windowEnd;

        public void WindowEnd(DateTime value)
        {
            windowEnd = value;
        }

        public DateTime ModifiedAt() => modifiedAt;

        public void ModifiedAt(DateTime value)
        {
            modifiedAt = value;
        }

        public DateTime ExpiresAt() => expiresAt;

        public void ExpiresAt(DateTime value)
        {
            expiresAt = value;
        }

        public string Etag() => etag;

        public void Etag(string value)
        {
            etag = value;
        }

        public bool IsCached() => isCached;

        public void IsCached(bool value)
        {
            isCached = value;
        }

        public string Checksum() => checksum;

        public void Checksum(string value)
        {
            checksum = value;
        }

        public string Hash() => hash;

        public void Hash(string value)
        {
            hash = value;
        }

        public Dictionary<string, string> Metadata() => metadata;

        public void Metadata(Dictionary<string, string> value)
        {
            metadata = value;
        }
    }
}
