/*
 * Holds the fields of one synced record, including an optional JSON payload, behind getter and
 * setter pairs that store and return values unchanged.
 */
using System.Text.Json;

public sealed class SyncItem
{
    private int _id;
    private string _name;
    private long _size;
    private string _label;
    private string _author;
    private string _description;
    /// <summary>
    /// Nullable so an item can carry no payload at all; a JsonElement read from a JsonDocument
    /// becomes unusable once that document is disposed, so the document must outlive any use of
    /// this value.
    /// </summary>
    private JsonElement? _payload;
    private string _category;
    private string _owner;

    public int GetId()
    {
        return _id;
    }

    public void SetId(int value)
    {
        _id = value;
    }

    public string GetName()
    {
        return _name;
    }

    public void SetName(string value)
    {
        _name = value;
    }

    public long GetSize()
    {
        return _size;
    }

    public void SetSize(long value)
    {
        _size = value;
    }

    public string GetLabel()
    {
        return _label;
    }

    public void SetLabel(string value)
    {
        _label = value;
    }

    public string GetAuthor()
    {
        return _author;
    }

    public void SetAuthor(string value)
    {
        _author = value;
    }

    public string GetDescription()
    {
        return _description;
    }

    public void SetDescription(string value)
    {
        _description = value;
    }

    public JsonElement? GetPayload()
    {
        // Returns null when SetPayload was never called, because the field starts out as null.
        return _payload;
    }

    public void SetPayload(JsonElement? value)
    {
        _payload = value;
    }

    public string GetCategory()
    {
        return _category;
    }

    public void SetCategory(string value)
    {
        _category = value;
    }

    public string GetOwner()
    {
        return _owner;
    }

    public void SetOwner(string value)
    {
        _owner = value;
    }
}
