/*
 * Turns JSON text into a Finding only when every field passes strict checks; otherwise it returns
 * the collected error messages and no finding. Parse reads each allowed field in turn, gathering
 * German error strings rather than stopping at the first problem. Evidence IDs are checked against
 * the caller's set, and actions are mapped through a fixed name table into ProposedAction records.
 */
using System.Text.Json;
namespace SecManager.Core.Ai;
public enum FindingSeverity { Info, Low, Medium, High, Critical }
public sealed record Finding(string Title, string Category, FindingSeverity Severity, double Confidence, string Summary, IReadOnlyList<string> EvidenceIds, IReadOnlyList<ProposedAction> Actions);
/// <summary>
/// Ok is true exactly when Finding is set, which Parse does only when the error list is empty.
/// </summary>
public sealed record FindingParseResult(Finding? Finding, IReadOnlyList<string> Errors){public bool Ok=>Finding is not null;}
// Bounded, strict, allowlisted parsing. Invalid → no finding, only errors.
public static class FindingSchema{
    private static readonly string[] Allowed = ["title","category","severity","confidence","summary","evidence_ids","actions"];
    public static readonly string[] Categories = ["persistence","credential_access","lateral_movement","defense_evasion","execution","exfiltration","ransomware","removable_media","other"];
    /// <summary>
    /// Maps the snake_case action names in the JSON to ActionType; names outside this table are
    /// refused.
    /// </summary>
    private static readonly Dictionary<string,ActionType> ActionNames = new(){
        ["notify"]=ActionType.Notify,["scan_file"]=ActionType.ScanFile,["quarantine_file"]=ActionType.QuarantineFile,
        ["terminate_process"]=ActionType.TerminateProcess,["block_usb"]=ActionType.BlockUsb,["isolate_network"]=ActionType.IsolateNetwork,["block_address"]=ActionType.BlockAddress};
    /// <summary>
    /// Reads a required string field, adding one error and returning null if it is missing, not a
    /// string, empty, over max, or holds control characters other than tab and newline.
    /// </summary>
    private static string? Get(JsonElement o,string key,int max,List<string> err){
        if(!o.TryGetProperty(key,out var v)||v.ValueKind!=JsonValueKind.String){err.Add($"„{key}“ fehlt oder ist kein Text.");return null;}
        var s=v.GetString()!;
        if(s.Length==0||s.Length>max||s.Any(c=>char.IsControl(c)&&c!='\t'&&c!='\n')){err.Add($"„{key}“ ungültig (Länge/Zeichen).");return null;}
        return s; }
    /// <summary>
    /// Unlike Get, records no error (the caller reports it) and rejects every control character,
    /// tab and newline included.
    /// </summary>
    private static string? GetAction(JsonElement o,string key,int max){
        if(o.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String){var s=v.GetString();
            if(s!=null&&s.Length>0&s.Length<=max&&!s.Any(char.IsControl)) return s; }
        return null; }
    public static FindingParseResult Parse(string json,ISet<string> knownEvidenceIds){
        var err=new List<string>();
        if(json.Length>20000) return new(null,["Ausgabe zu groß."]);
        JsonDocument doc; try{doc=JsonDocument.Parse(json);}catch(JsonException){return new(null,["Kein gültiges JSON."]);}
        using(doc){ var root=doc.RootElement;
            if(root.ValueKind!=JsonValueKind.Object) return new(null,["Wurzel muss ein Objekt sein."]);
            foreach(var p in root.EnumerateObject()) if(!Allowed.Contains(p.Name)) err.Add($"Unbekanntes Feld „{p.Name}“.");
            var title=Get(root,"title",120,err); var summary=Get(root,"summary",1500,err);
            var category=Get(root,"category",40,err); if(category!=null&&!Categories.Contains(category)){err.Add("Unbekannte Kategorie.");category=null;}
            var sevText=Get(root,"severity",20,err); var severity=FindingSeverity.Info;
            // Enum.TryParse ignores case, so "HIGH" gives High, but it would also accept a numeric
            // string such as "4"; the int.TryParse test turns that into an error.
            if(sevText!=null&&(!Enum.TryParse(sevText,true,out severity)||int.TryParse(sevText,out _))){err.Add("Unbekannte Schwere.");sevText=null;}
            // confidence must be a JSON number between 0 and 1 inclusive; a string such as "0.5"
            // fails.
            double confidence=0; if(!root.TryGetProperty("confidence",out var cv)||cv.ValueKind!=JsonValueKind.Number||!cv.TryGetDouble(out confidence)||confidence<0||confidence>1)
                err.Add("„confidence“ muss eine Zahl von 0 bis 1 sein.");
            // evidence_ids: every ID must be known; unknown IDs are rejected.
            var ids=new List<string>();
            if(!root.TryGetProperty("evidence_ids",out var ide)||ide.ValueKind!=JsonValueKind.Array) err.Add("„evidence_ids“ fehlt.");
            else foreach(var e in ide.EnumerateArray()){var s=e.ValueKind==JsonValueKind.String?e.GetString():null;
                // A known ID seen twice is kept only once, in first-seen order.
                if(s==null) err.Add("Beleg-ID ist kein Text.");
                else if(!knownEvidenceIds.Contains(s)) err.Add($"Beleg-ID „{s}“ existiert nicht.");
                else if(!ids.Contains(s)) ids.Add(s);}
            // Added only when nothing else failed; e.g. ["x"] with x unknown yields just the
            // unknown-ID error.
            if(ids.Count==0&&err.Count==0) err.Add("Mindestens eine gültige Beleg-ID ist erforderlich.");
            var actions=new List<ProposedAction>();
            // More than five entries rejects the whole list with one error; within it each bad
            // action adds an error and is skipped.
            if(!root.TryGetProperty("actions",out var ae)||ae.ValueKind!=JsonValueKind.Array) err.Add("„actions“ fehlt.");
            else if(ae.GetArrayLength()>5) err.Add("Höchstens 5 Maßnahmen.");
            else foreach(var item in ae.EnumerateArray()){
                if(item.ValueKind!=JsonValueKind.Object){err.Add("Maßnahme ist kein Objekt.");continue;}
                // Any key other than type, target and rationale rejects that action.
                if(item.EnumerateObject().Any(p=>p.Name is not ("type" or "target" or "rationale"))){err.Add("Unbekanntes Feld in Maßnahme.");continue;}
                var t=GetAction(item,"type",40);
                var target=GetAction(item,"target",260);
                var rationale=GetAction(item,"rationale",500);
                if(t==null||!ActionNames.TryGetValue(t,out var type)){err.Add($"Maßnahmentyp nicht erlaubt.");continue;}
                if(target==null||rationale==null){err.Add("Maßnahme braucht „target“ und „rationale“.");continue;}
                actions.Add(new ProposedAction(type,target,rationale));}
            // Any error, including an unknown top-level field, yields no finding; the null checks
            // cover fields whose errors were already recorded.
            if(err.Count>0||title==null||summary==null||category==null||sevText==null) return new(null,err);
            return new(new Finding(title,category,severity,confidence,summary,ids,actions),err);
        }}
    /// <summary>
    /// Carries the key, category, severity and action-name lists as JSON Schema text, but none of
    /// the length, range, count or evidence checks Parse applies.
    /// </summary>
    public const string JsonSchema =
        """
{"type":"object","additionalProperties":false,
 "required":["title","category","severity","confidence","summary","evidence_ids","actions"],
 "properties":{
   "title":{"type":"string"},
   "category":{"type":"string","enum":["persistence","credential_access","lateral_movement","defense_evasion","execution","exfiltration","ransomware","removable_media","other"]},
   "severity":{"type":"string","enum":["info","low","medium","high","critical"]},
   "confidence":{"type":"number"},
   "summary":{"type":"string"},
   "evidence_ids":{"type":"array","items":{"type":"string"}},
   "actions":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["type","target","rationale"],
     "properties":{"type":{"type":"string","enum":["notify","scan_file","quarantine_file","terminate_process","block_usb","isolate_network","block_address"]},
                   "target":{"type":"string"},"rationale":{"type":"string"}}}}}}
""";
}
