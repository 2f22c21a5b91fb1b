/*
 * Runs the AI chat and the document summary for the main window. Outgoing text, the document name
 * and any document text are pseudonymized, and each mapping is merged into the session map
 * `_aiPrivacyMap`. `AiPrivacy` must then confirm that the outgoing text hides the originals, or
 * nothing is sent. A chat reply is parsed from JSON into text plus an optional page action, and
 * its placeholders are restored for display. `_aiHistory` keeps only the pseudonymized exchanges,
 * and the filtered document text is cached per byte array in
 * `_aiChatContextBytes`/`_aiChatFilteredContext`. `ResetAiConversation` clears all of this shared
 * state together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sends one chat turn. It filters and checks the text, checks settings and the key, then
    /// attaches document text unless the input is a pure edit command. It makes one request and may
    /// make one follow-up request that includes document text. Every exit after `_aiChatBusy` is
    /// set clears the flag and hides the status, either by hand or through the finally block.
    /// </summary>
    async Task SendAiChatAsync(string text)
    {
        // A send that arrives while another is running is dropped, not queued.
        if(!AiUiOn || _aiChatBusy) return;
        _aiChatBusy = true;
        if(_aiChatStatus != null) _aiChatStatus.IsVisible=true;
        // The original, unfiltered text is shown only in the local chat view; only the
        // pseudonymized form is sent or stored.
        AddAiMessage(true,text);

        // Personenbezogene Daten/Firmen im Chat fuer das Cloud-LLM pseudonymisieren.
        string userSent,nameSent;KiFilter.PseudonymizeResult nameFilter,filter;
        try
        {
            // The message and the document name are pseudonymized separately, and a null value
            // becomes an empty string. Both maps are merged into the session map, and the merged
            // text is what goes out.
            filter=KiFilter.Pseudonymizer.Pseudonymize(text??"");
            nameFilter=KiFilter.Pseudonymizer.Pseudonymize(CurrentAiDocumentName()??"");
            userSent=MergeAiPrivacyMap(filter.PlaceholderToOriginal,filter.Text);
            nameSent=MergeAiPrivacyMap(nameFilter.PlaceholderToOriginal,nameFilter.Text);
            // If either outgoing string fails the privacy check, the turn stops before anything is
            // added to the history.
            if(!Norsavio.Core.Ai.AiPrivacy.OutgoingHidesOriginals(userSent,filter)
               || !Norsavio.Core.Ai.AiPrivacy.OutgoingHidesOriginals(nameSent,nameFilter))
            {
                AddAiMessage(false,"Abgebrochen – der Datenschutzfilter konnte Originale nicht vollständig entfernen. Es wurde nichts gesendet.");
                if(_aiChatStatus!=null)_aiChatStatus.IsVisible=false;
                _aiChatBusy=false;
                return;
            }
            // History holds only pseudonymized text that passed the check, and at most 16 entries.
            // At 17 entries, RemoveRange(0,1) drops the oldest.
            _aiHistory.Add(("user",userSent));if(_aiHistory.Count>16)_aiHistory.RemoveRange(0,_aiHistory.Count-16);
        }
        catch(Exception exFilter)
        {
            // This catch covers failures in pseudonymizing or merging. Only the exception type
            // name is shown, never its message.
            AddAiMessage(false,"Abgebrochen – der Datenschutzfilter konnte den Text nicht prüfen (zu lange oder ungewöhnliche Zeile). Es wurde nichts gesendet."+Environment.NewLine+exFilter.GetType().Name);
            if(_aiChatStatus!=null)_aiChatStatus.IsVisible=false;_aiChatBusy=false;
            return;
        }
        // These gates run after the user entry was added to `_aiHistory`, so that entry stays in
        // the history when they return.
        if(!AppSettings.AiEnabled || !Norsavio.Auth.MkAiAutoEnable.AllowsSend())
        {
            AddAiMessage(false,"KI-Funktionen sind nicht aktiviert. Bitte schalte sie in den Einstellungen unter „KI-Funktionen“ ein.");
            if(_aiChatStatus!=null)_aiChatStatus.IsVisible=false;
            _aiChatBusy=false;
            return;
        }
        if(!HasAiKey)
        {
            AddAiMessage(false,MissingAiKeyMessage());
            if(_aiChatStatus!=null)_aiChatStatus.IsVisible=false;
            _aiChatBusy=false;
            return;
        }
        // Dokumentinhalt mitsenden (DSGVO-gefiltert)
        byte[]? bytes=_bytes;string name=nameSent;
        // The engine's page count takes precedence over the thumbnail list count.
        int pages=_eng?.PageCount??_pages.Count;
        // This is a 1-based page for the prompt. For example, `CurrentPage()`=4 with 3 pages gives
        // 5, clamped to 3; with no pages it is 0.
        int currentPage=pages>0?Math.Clamp(CurrentPage()+1,1,pages):0;
        IReadOnlyCollection<string> sentPlaceholders;
        try{
            string? context=null;
            // Document text is prepared only when a document is loaded and the input is not a pure
            // edit command. The helper can report a cancellation or a blocked privacy check; both
            // return inside the try, so the finally block still resets the busy state.
            if(bytes!=null&&!IsPureEditCommand(text)){var prepared=await PrepareChatDocumentContextAsync(bytes);if(prepared.Cancelled){AddAiMessage(false,"Abgebrochen – es wurde nichts gesendet.");return;}if(prepared.Blocked){AddAiMessage(false,"Abgebrochen – der Datenschutzfilter konnte Originale nicht vollständig entfernen. Es wurde nichts gesendet.");return;}context=prepared.Context;}
            // Collects the placeholders that occur in everything sent in this request, and passes
            // them to `Deanonymize` below.
            sentPlaceholders=KiFilter.Pseudonymizer.PlaceholdersOccurringIn(userSent+"\n"+name+(string.IsNullOrWhiteSpace(context)?"":"\n"+context),_aiPrivacyMap);
            var messages=BuildChatMessages(name,pages,currentPage,context);
            string raw=await Norsavio.Core.Ai.AiProviders.Current.CompleteAsync(ToAiMessages(messages),0.2,900);
            var answer=ParseChatAnswer(raw);
            // With an empty session map there is nothing to restore, and the reply is shown
            // unchanged.
            var filterMap=_aiPrivacyMap.Count>0?_aiPrivacyMap:null;

            // The history keeps the model's reply with its placeholders, not the restored text.
            string historyReply=answer.Reply;
            // Escalation happens at most once. If no document text was sent, the model set
            // `needs_document_text` without an action, and the input is not a pure edit command,
            // the document text is prepared and the same conversation is sent again with it.
            if(string.IsNullOrWhiteSpace(context)&&answer.NeedsDocumentText&&answer.Action==null&&!IsPureEditCommand(text)&&bytes!=null)
            {
                var preparedFollowup=await PrepareChatDocumentContextAsync(bytes);
                if(preparedFollowup.Cancelled){AddAiMessage(false,"Abgebrochen – es wurde nichts gesendet.");return;}
                if(preparedFollowup.Blocked){AddAiMessage(false,"Abgebrochen – der Datenschutzfilter konnte Originale nicht vollständig entfernen. Es wurde nichts gesendet.");return;}
                context=preparedFollowup.Context;
                if(!string.IsNullOrWhiteSpace(context))
                {
                    // The placeholder set is recomputed to include the newly attached context. The
                    // session map is then used for restoring even if it was empty before.
                    sentPlaceholders=KiFilter.Pseudonymizer.PlaceholdersOccurringIn(userSent+"\n"+name+"\n"+context,_aiPrivacyMap);
                    filterMap=_aiPrivacyMap;
                    var retryMessages=BuildChatMessages(name,pages,currentPage,context);
                    // Send permission is checked again right before the second request.
                    if(!Norsavio.Auth.MkAiAutoEnable.AllowsSend()){AddAiMessage(false,"KI-Funktionen sind nicht aktiviert. Es wurde nichts weiter gesendet.");return;}
                    string retryRaw=await Norsavio.Core.Ai.AiProviders.Current.CompleteAsync(ToAiMessages(retryMessages),0.2,900);
                    answer=ParseChatAnswer(retryRaw);
                    historyReply=answer.Reply;
                }
            }
            // Placeholders are restored only in the text shown to the user.
            string reply=filterMap!=null?KiFilter.Pseudonymizer.Deanonymize(answer.Reply,filterMap,sentPlaceholders):answer.Reply;
            // The model asked for document text although the input was an edit command, and no
            // text is ever attached for such commands. The reply is therefore replaced by a
            // request for more precise details.
            if(answer.NeedsDocumentText&&answer.Action==null&&IsPureEditCommand(text))
                reply="Für diesen Bearbeitungsbefehl brauche ich keinen Dokumenttext. Bitte nenne mir die Seite bzw. den gewünschten Wert noch einmal genauer, dann führe ich die Aktion aus.";

            AddAiMessage(false,reply,answer.Action);
            // The assistant entry follows the same 16-entry cap as the user entry. It is skipped
            // when the request throws.
            _aiHistory.Add(("assistant",historyReply));if(_aiHistory.Count>16)_aiHistory.RemoveRange(0,_aiHistory.Count-16);
        }
        catch(Exception ex){AddAiMessage(false,AiErrorMessage(ex));}
        finally{if(_aiChatStatus!=null)_aiChatStatus.IsVisible=false;_aiChatBusy=false;}
    }


    /// <summary>
    /// Picks the first available name: the file name of `_path`, then `_cur.Name`, then the file
    /// name of `_suggested`, then a fixed default.
    /// </summary>
    string CurrentAiDocumentName()
    {
        if(_path!=null)return System.IO.Path.GetFileName(_path);
        if(_cur!=null)return _cur.Name;
        if(_suggested!=null)return System.IO.Path.GetFileName(_suggested);
        return "Neues Dokument";
    }

    /// <summary>
    /// Every exception is logged first. An `AiProviderException` carries user-facing text (the
    /// summary producer throws its abort messages this way), so that text is shown as it is. Any
    /// other exception gets a generic hint with its type name.
    /// </summary>
    static string AiErrorMessage(Exception ex)
    {
        Norsavio.Auth.KiFehlerLog.Write(ex);
        if(ex is Norsavio.Core.Ai.AiProviderException aiEx)return aiEx.Message;
        return "Die KI-Anfrage ist fehlgeschlagen. Bitte prüfe die Internetverbindung und versuche es später erneut. ("+ex.GetType().Name+")";
    }

    /// <summary>
    /// Positive degrees read as right and negative as left; ±180 has no direction. For example, -90
    /// gives "um 90° nach links".
    /// </summary>
    static string AiRotationText(int degrees)
    {
        int abs=Math.Abs(degrees);
        if(abs==180)return "um 180°";
        return degrees>=0?$"um {abs}° nach rechts":$"um {abs}° nach links";
    }

    /// <summary>
    /// Keeps pages within 1.._pages.Count, removes duplicates and sorts them. For example,
    /// [3,1,3,0] with 5 pages gives [1,3], and the view scrolls to index 0. An empty result changes
    /// neither the selection nor the scroll position.
    /// </summary>
    List<int> SelectAiPages(IReadOnlyList<int> pages)
    {
        var valid=pages.Where(p=>p>=1&&p<=_pages.Count).Distinct().OrderBy(p=>p).ToList();
        if(valid.Count==0)return valid;
        // The flag is set only while the selection is rebuilt, and the finally block resets it
        // even if selecting throws.
        _suppressThumbNav=true;
        try
        {
            Thumbs.SelectedItems?.Clear();
            // Each 1-based page is checked against `Thumbs.ItemCount` before it is turned into a
            // 0-based item index.
            foreach(int p in valid)
                if(p-1<Thumbs.ItemCount)Thumbs.SelectedItems?.Add(Thumbs.Items[p-1]);
        }
        finally{_suppressThumbNav=false;}
        ScrollToPage(valid[0]-1);
        return valid;
    }

    /// <summary>
    /// Builds a producer that `AiSummaryDialog` calls with its own window. In test UI mode the
    /// producer returns a fixed demo summary and sends nothing. Otherwise the producer collects,
    /// filters, checks and sends the text.
    /// </summary>
    async void AiSummary_Click(object? s,Avalonia.Interactivity.RoutedEventArgs e)
    {
        if(!AiUiOn)return;
        // Send permission is not required in test UI mode.
        if(!AiTestUi&&!Norsavio.Auth.MkAiAutoEnable.AllowsSend())return;
        if(_bytes==null){await Dialogs.Message(this,"Zusammenfassung","Bitte öffne zuerst ein Dokument.");return;}
        string fileName=CurrentAiDocumentName();
        int pages=_eng?.PageCount??_pages.Count;
        Func<Window,Task<AiSummary>> produce;
        if(AiTestUi)
        {
            produce=_=>Task.FromResult(DemoSummary());
        }
        else
        {
            if(!HasAiKey){await Dialogs.Message(this,"KI-Funktionen",MissingAiKeyMessage());return;}
            // The producer uses the byte array captured here, not whatever `_bytes` holds when it
            // runs.
            byte[] bytes=_bytes;
            string nameFilter;KiFilter.PseudonymizeResult nameResult;
            // Only the file name is pseudonymized here; the document text is filtered inside the
            // producer.
            try{nameResult=KiFilter.Pseudonymizer.Pseudonymize(fileName??"");nameFilter=nameResult.Text;}
            catch(Exception exFilter){await Dialogs.Message(this,"KI-Funktionen","Abgebrochen – der Dateiname konnte vom Datenschutzfilter nicht geprüft werden. Es wurde nichts gesendet."+Environment.NewLine+exFilter.GetType().Name);return;}
            string fileNameForModel=nameFilter;
            var filterMap=nameResult.PlaceholderToOriginal;
            produce=async win=>
            {
                // Text collection runs on the thread pool with limits of 3800 characters per page
                // and 12000 in total.
                string text=await System.Threading.Tasks.Task.Run(()=>CollectDocumentText(bytes,3800,12000));
                if(string.IsNullOrWhiteSpace(text))throw new Norsavio.Core.Ai.AiProviderException("Ich konnte in diesem Dokument keinen Text finden, den ich zusammenfassen kann.");
                // The automatic filter always runs and its mappings are merged. When filtering is
                // enabled in the settings, the dialog result replaces it; a null result means the
                // user cancelled.
                var auto=AiFilterDialog.ApplyAutomatically(text);
                if(filterMap!=null)MergeAiPrivacyMap(auto.PlaceholderToOriginal);
                var filterResult=AppSettings.AiFilterEnabled?await AiFilterDialog.ShowFilterAsync(win,text,SelectedDocumentText(),false):auto;
                if(filterResult==null)throw new Norsavio.Core.Ai.AiProviderException("Abgebrochen – es wurde nichts gesendet.");
                if(filterMap!=null)MergeAiPrivacyMap(filterResult.PlaceholderToOriginal);
                string safeText=filterResult.Text;
                if(!Norsavio.Auth.MkAiAutoEnable.AllowsSend())throw new Norsavio.Core.Ai.AiProviderException("KI-Funktionen sind nicht aktiviert. Es wurde nichts gesendet.");
                // The text is blocked only when it fails the check against both the filter
                // result's own map and the session map.
                if(!Norsavio.Core.Ai.AiPrivacy.OutgoingHidesOriginals(safeText,filterResult.PlaceholderToOriginal)
                   && !Norsavio.Core.Ai.AiPrivacy.OutgoingHidesOriginals(safeText,_aiPrivacyMap))
                    throw new Norsavio.Core.Ai.AiProviderException("Abgebrochen – der Datenschutzfilter konnte Originale nicht vollständig entfernen. Es wurde nichts gesendet.");
                // The request consists of the system prompt, the chat history, and then three
                // fixed turns: the pseudonymized file name, a canned acknowledgment and the
                // filtered text. None of these turns are added to `_aiHistory`.
                var msgs=new List<(string,string)>{
                    ("system",ProviderAwarePing(@"Du fasst hochgeladene Dokumente kurz und klar in deutscher Sprache zusammen. Nutze nur den bereitgestellten Inhalt und gib erwähnte URLs vollständig zurück. Antworte AUSSCHLIESSLICH als JSON im Format {""summary"":""…"",""chapters"":[""…"",""…""]} – das Dokument wird in EINEM Durchgang angefordert: vergib eine nummerierte Kapitelliste, die dem Dokument überallstatt „Teil 1“, sondern stets mit dem thematischen Abschnittstitel; bevorzuge logische Kapitel ab rund 25 Wörtern, kurze Sachtabellen aber bündig zusammenfassen; bindest du eine Seite oder Position ins Kapiteleintrag ein, schreibe sie als „Seite“/„Position“/„S.“ ohne technische Kartons. Nenne eine Seite, ein Bild oder eine Grafik, sobald das Dokument etwas davon sagt, da ausreichende Kennzahlen und Verweise oft bereits auf der Grafikseite selbst stehen; füge bei der Quelle in Klammern den Kapitelnamen der Kapitel hinzu, in denen der Text zuerst erscheint. Streiche Lorem-Ipsum, XXXX und Schreibkram; ein Verzeichniskapitel „Seiten nach Überschrift“ mit dem Umschlag des Dokuments für jede erscheinende Überschrift, außer das Dokument hat keine."))};
                foreach(var h in _aiHistory)msgs.Add(h);
                var fileMsg=new List<(string,string)>(msgs)
                {
                    ("user",$"Dateiname: {fileNameForModel}"),
                    ("assistant","Dateiname geprüft – Inhalt folgt"),
                    ("user",$"Lies den Inhalt durch und gib die angeforderte Kapitel- und Zusammenfassungsliste als JSON.\n{safeText}")
                };
                var raw=await Norsavio.Core.Ai.AiProviders.Current.CompleteAsync(ToAiMessages(fileMsg),0.25,900);
                return ParseSummary(raw);
            };
        }
        // The dialog receives the original file name for display; only the pseudonymized name goes
        // to the model.
        await AiSummaryDialog.Show(this,fileName,pages,produce);
    }

    /// <summary>
    /// Fixed summary for test UI mode; no request is made.
    /// </summary>
    static AiSummary DemoSummary()=>new("Kurzes Testdokument mit Platzhaltertext (Lorem ipsum). Der Text prüft Umlaute (Äpfel, Öl, Übermut, Straße).",
        new List<string>{"Kapitel 1 – Einleitung: Platzhaltertext und eine Landschaftsabbildung (PNG).",
              "Kapitel 2 – Zahlen: Platzhaltertext und ein Balkendiagramm mit Umsatz, Kosten und Gewinn für Januar, Februar und März.",
              "Kapitel 3 – Muster: Platzhaltertext und eine Musterabbildung (JPG)."});

    // The JSON answer the prompt asks for, else a list answer: summary paragraph plus bullet or
    // numbered chapter lines, parsed leniently.
    static AiSummary ParseSummary(string raw)
    {
        // The JSON path needs a string "summary". Chapters are taken from non-blank strings in
        // "chapters". With none, the summary itself becomes the only chapter, and at most 8
        // chapters are kept. Invalid JSON falls through to the text path.
        if(ExtractJsonObject(raw) is string json)
        {
            try
            {
                using var doc=System.Text.Json.JsonDocument.Parse(json);
                var root=doc.RootElement;
                if(root.ValueKind==System.Text.Json.JsonValueKind.Object&&root.TryGetProperty("summary",out var sum)&&sum.ValueKind==System.Text.Json.JsonValueKind.String)
                {
                    var list=new List<string>();
                    if(root.TryGetProperty("chapters",out var chs)&&chs.ValueKind==System.Text.Json.JsonValueKind.Array)
                        foreach(var c in chs.EnumerateArray())
                            if(c.ValueKind==System.Text.Json.JsonValueKind.String&&!string.IsNullOrWhiteSpace(c.GetString()))list.Add(c.GetString()!.Trim());
                    if(list.Count==0)list.Add(sum.GetString()!.Trim());
                    return new AiSummary(sum.GetString()!.Trim(),list.Take(8).ToList());
                }
            }
            catch(System.Text.Json.JsonException){}
        }
        // In the text path, bold markers are removed and empty lines dropped. Lines before the
        // first list item form the summary, and non-list lines after it are ignored.
        raw=raw.Replace("**","").Trim();
        var lines=raw.Replace("\r","").Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).ToList();
        var summaryLines=new List<string>();
        var chapters=new List<string>();
        bool fromBullet=false;
        foreach(var line in lines)
        {
            // Matches list items that start with -, *, • or ·, or with a number followed by "." or
            // ")", such as "2) Kosten".
            var m=Regex.Match(line,@"^\s*(?:[-*•·]|\d+[\.\)])\s*(.+)$");
            if(m.Success)
            {
                fromBullet=true;
                var ch=m.Groups[1].Value.Trim();
                if(ch.Length>0)chapters.Add(ch);
                continue;
            }
            if(!fromBullet)summaryLines.Add(line);
        }
        string summary=string.Join(" ",summaryLines).Trim();
        // Fallback: no bullet list but sentences → first sentence summary, alineas next
        if(chapters.Count==0)
        {
            // With no list items, the text is split after ., ! or ? followed by whitespace. For
            // example, "A. B! C?" gives the summary "A." and the chapters ["B!","C?"]. At most 6
            // chapters are taken.
            var sents=Regex.Split(summary,@"(?<=[.!?])\s+").Where(x=>x.Trim().Length>0).Select(x=>x.Trim()).ToList();
            summary=sents.FirstOrDefault()??raw.Trim();
            chapters=sents.Skip(1).Take(6).ToList();
        }
        // The summary and the chapter list are never returned empty; the whole raw text fills in
        // for either one.
        if(summary.Length==0)summary=raw.Trim();
        if(chapters.Count==0)chapters.Add(raw.Trim());
        return new AiSummary(summary,chapters.Take(8).ToList());
    }

    /// <summary>
    /// The history is masked with the current map first, so earlier entries also use placeholders
    /// learned later. The result is the system prompt plus the last 12 of up to 16 history entries,
    /// and the current user message is the last of them.
    /// </summary>
    List<(string,string)> BuildChatMessages(string name,int pages,int currentPage,string? context)
    {
        if(_aiPrivacyMap.Count>0) MaskAiHistory(_aiPrivacyMap);
        var msgs=new List<(string,string)>{("system",BuildChatSystemPrompt(name,pages,currentPage,context))};
        msgs.AddRange(_aiHistory.TakeLast(12));
        return msgs;
    }

    void MergeAiPrivacyMap(IReadOnlyDictionary<string,string> map)
        => KiFilter.Pseudonymizer.MergeIntoSession(_aiPrivacyMap,map,"");

    /// <summary>
    /// Returns the text produced by the session merge; the chat sends this text instead of the
    /// filter's own text.
    /// </summary>
    string MergeAiPrivacyMap(IReadOnlyDictionary<string,string> map,string filteredText)
        => KiFilter.Pseudonymizer.MergeIntoSession(_aiPrivacyMap,map,filteredText??"");

    /// <summary>
    /// Clears the map, the history, the cached context and the chat view together, because the
    /// cached text and the history contain placeholders defined by that map.
    /// </summary>
    void ResetAiConversation()
    {
        _aiPrivacyMap.Clear();
        _aiHistory.Clear();
        _aiChatContextBytes=null;
        _aiChatFilteredContext=null;
        _aiChatMessages?.Children.Clear();
    }

    // Rewrite the earlier outgoing history so that originals known to the privacy map appear as their placeholders.
    void MaskAiHistory(IReadOnlyDictionary<string,string> map)
    {
        if(map.Count==0)return;
        // Only entries whose text changed are rewritten, and each keeps its role.
        for(int i=0;i<_aiHistory.Count;i++)
        {
            var h=_aiHistory[i];
            string masked=MaskKnownValues(h.Item2,map);
            if(!string.Equals(masked,h.Item2,StringComparison.Ordinal))_aiHistory[i]=(h.Item1,masked);
        }
    }

    /// <summary>
    /// Replaces longer originals first, so when "xy z" and "xy" are both mapped, "xy z" is replaced
    /// whole before "xy" can split it. Matching is ordinal and case-sensitive, and empty originals
    /// are skipped.
    /// </summary>
    static string MaskKnownValues(string text,IReadOnlyDictionary<string,string> map)
    {
        string result=text;
        foreach(var (placeholder,original) in map.OrderByDescending(kv=>kv.Value.Length))
        {
            if(string.IsNullOrEmpty(original))continue;
            result=result.Replace(original,placeholder,StringComparison.Ordinal);
        }
        return result;
    }

    static string BuildChatSystemPrompt(string name,int pages,int currentPage,string? context)
        => Norsavio.Core.Ai.AiChatPrompt.Build(name,pages,currentPage,context,AiTools);

    /// <summary>
    /// Reuses the filtered text while the same byte array instance is loaded; a different array,
    /// even one with equal content, is filtered again. Text that is empty after collection is
    /// cached as "". Cancelled or blocked results are not cached.
    /// </summary>
    async Task<ChatDocumentContext> PrepareChatDocumentContextAsync(byte[] bytes)
    {
        if(ReferenceEquals(_aiChatContextBytes,bytes) && _aiChatFilteredContext!=null)
            return new ChatDocumentContext(_aiChatFilteredContext);

        string raw=await Task.Run(()=>CollectDocumentText(bytes,4000,16000));
        if(string.IsNullOrWhiteSpace(raw))
        {
            _aiChatContextBytes=bytes;_aiChatFilteredContext="";
            return new ChatDocumentContext("");
        }

        string text=raw;
        var auto=AiFilterDialog.ApplyAutomatically(text);
        // The automatic filter's merged text is what gets sent unless the filter dialog produces a
        // replacement.
        string safe=MergeAiPrivacyMap(auto.PlaceholderToOriginal,auto.Text);
        if(AppSettings.AiFilterEnabled)
        {
            var filtered=await AiFilterDialog.ShowFilterAsync(this,text,SelectedDocumentText(),false);
            // A null dialog result is the user's cancellation.
            if(filtered==null)return new ChatDocumentContext(null,true);
            safe=MergeAiPrivacyMap(filtered.PlaceholderToOriginal,filtered.Text);
        }
        if(!Norsavio.Auth.MkAiAutoEnable.AllowsSend()) return new ChatDocumentContext(null,true);
        // As in the summary, the text is blocked only when it fails both the automatic map and the
        // session map.
        if(!Norsavio.Core.Ai.AiPrivacy.OutgoingHidesOriginals(safe,auto.PlaceholderToOriginal)
           && !Norsavio.Core.Ai.AiPrivacy.OutgoingHidesOriginals(safe,_aiPrivacyMap))
            return new ChatDocumentContext(null,false,true);
        _aiChatContextBytes=bytes;_aiChatFilteredContext=safe;
        return new ChatDocumentContext(safe);
    }

    /// <summary>
    /// Gathers the text page by page under a "--- Seite n ---" header. Runs of spaces and tabs are
    /// collapsed, and each page is cut to `perPage` characters with " …" appended. Pages that throw
    /// are skipped, and any other failure returns "".
    /// </summary>
    static string CollectDocumentText(byte[] bytes,int perPage,int total)
    {
        try
        {
            using var eng=new PdfEngine(bytes);
            var sb=new System.Text.StringBuilder();
            // The loop stops once `total` is reached, so the last page can overshoot it; the final
            // cut below handles that.
            for(int i=0;i<eng.PageCount&&sb.Length<total;i++)
            {
                string t;try{t=eng.PageText(i);}catch{continue;}
                t=Regex.Replace(t,@"[ \t]+"," ").Trim();
                if(t.Length==0)continue;
                if(t.Length>perPage)t=t.Substring(0,perPage)+" …";
                sb.AppendLine($"--- Seite {i+1} ---");sb.AppendLine(t);
            }
            string cleaned=KiFilter.PrivacyNormalizer.SanitizeUtf16(sb.ToString().Trim());
            if(cleaned.Length<=total)return cleaned;
            int cut=total;
            // Searches back at most 48 characters for whitespace so that no word is split. For
            // example, with total=16000 and whitespace at index 15989, the cut is at 15990;
            // without whitespace the text is cut hard at 16000.
            for(int i=total,limit=Math.Max(0,total-48);i>limit;i--)if(char.IsWhiteSpace(cleaned[i-1])){cut=i;break;}
            return cleaned.Substring(0,cut).TrimEnd();
        }
        catch{return "";}
    }


    /// <summary>
    /// Accepts a JSON object with a string "reply". An "action" object is read only when its string
    /// "tool" is in `AiToolKeys`. Pages come from "pages" (array, text or number), from the single
    /// "page" key and from the "all" flag. If the reply is blank or the JSON is invalid or absent,
    /// the trimmed raw text is returned with no action and `needsDocumentText` false.
    /// </summary>
    static AiChatAnswer ParseChatAnswer(string raw)
    {
        string? json=ExtractJsonObject(raw);
        if(json!=null)
        {
            try
            {
                using var doc=System.Text.Json.JsonDocument.Parse(json);
                var root=doc.RootElement;
                bool needsDocumentText=ReadAiNeedsDocumentText(root);
                if(root.TryGetProperty("reply",out var rep)&&rep.ValueKind==System.Text.Json.JsonValueKind.String)
                {
                    string reply=rep.GetString()??"";AiAction? act=null;
                    if(root.TryGetProperty("action",out var ac)&&ac.ValueKind==System.Text.Json.JsonValueKind.Object
                       &&ac.TryGetProperty("tool",out var tool)&&tool.ValueKind==System.Text.Json.JsonValueKind.String)
                    {
                        string t=tool.GetString()??"";
                        if(AiToolKeys.Contains(t))
                        {
                            bool allPages=false;
                            var actPages=new List<int>();
                            if(ac.TryGetProperty("pages",out var pgEl))
                            {
                                if(pgEl.ValueKind==System.Text.Json.JsonValueKind.Array)
                                {
                                    foreach(var item in pgEl.EnumerateArray())
                                        if(TryReadPageNumber(item,out int p))actPages.Add(p);
                                }
                                else if(pgEl.ValueKind==System.Text.Json.JsonValueKind.String)
                                {
                                    ParseAiPagesText(pgEl.GetString(),actPages,ref allPages);
                                }
                                else if(TryReadPageNumber(pgEl,out int single))actPages.Add(single);
                            }
                            if(ac.TryGetProperty("page",out var pageEl)&&TryReadPageNumber(pageEl,out int oldSinglePage))
                                actPages.Add(oldSinglePage);
                            if(ac.TryGetProperty("all",out var allEl))
                            {
                                if(allEl.ValueKind==System.Text.Json.JsonValueKind.True)allPages=true;
                                else if(allEl.ValueKind==System.Text.Json.JsonValueKind.Number&&allEl.TryGetInt32(out int all)&&all!=0)
                                    allPages=true;
                                else if(allEl.ValueKind==System.Text.Json.JsonValueKind.String&&AiIsAllText(allEl.GetString()))
                                    allPages=true;
                            }
                            string? label=ac.TryGetProperty("label",out var lbl)&&lbl.ValueKind==System.Text.Json.JsonValueKind.String ? lbl.GetString() : null;
                            string? searchTerm=null;
                            // The first of these keys present as a string wins. A blank value
                            // becomes null and still ends the search.
                            foreach(var key in new[]{"term","query","search"})
                            {
                                if(ac.TryGetProperty(key,out var termEl)&&termEl.ValueKind==System.Text.Json.JsonValueKind.String)
                                {
                                    searchTerm=termEl.GetString()?.Trim();
                                    if(searchTerm=="")searchTerm=null;
                                    break;
                                }
                            }
                            // A rotate tool needs a valid rotation; otherwise the reply is kept
                            // and the action is dropped. Without an explicit direction,
                            // rotate_left means left and every other rotate tool means right.
                            bool isRotate=t=="rotate" || t=="rotate_right" || t=="rotate_left";
                            int degs=90;string? rotateDir=null;
                            if(isRotate)
                            {
                                if(!TryReadAiRotation(ac,out degs,out rotateDir))
                                    return new AiChatAnswer(string.IsNullOrWhiteSpace(reply)?raw.Trim():reply.Trim(),null,needsDocumentText);
                                if(rotateDir==null)rotateDir=t=="rotate_left"?"left":"right";
                                degs=AiSignedDegrees(degs,rotateDir);
                            }
                            // Pages are limited to positive values, without duplicates and in
                            // ascending order. Tools other than rotate always carry 90 degrees.
                            act=new AiAction(
                                t,
                                actPages.Where(p=>p>0).Distinct().OrderBy(x=>x).ToList(),
                                label,
                                isRotate?degs:90,
                                rotateDir,
                                allPages,
                                searchTerm);
                        }
                    }
                    if(!string.IsNullOrWhiteSpace(reply))return new AiChatAnswer(reply.Trim(),act,needsDocumentText);
                }
            }
            catch(System.Text.Json.JsonException){}
        }
        return new AiChatAnswer(raw.Trim(),null,false);
    }

    /// <summary>
    /// Checks the aliases in order, and the first one present decides, even when its value reads as
    /// false.
    /// </summary>
    static bool ReadAiNeedsDocumentText(System.Text.Json.JsonElement root)
    {
        foreach(var name in new[]{"needs_document_text","needsDocumentText","needs_text","need_document_text","document_text_needed"})
        {
            if(!root.TryGetProperty(name,out var el))continue;
            return el.ValueKind switch
            {
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.Number=>el.TryGetInt32(out int n)&&n!=0,
                System.Text.Json.JsonValueKind.String=>AiBoolText(el.GetString()),
                _=>false
            };
        }
        return false;
    }

    /// <summary>
    /// Recognizes only these tokens after trimming and lower-casing.
    /// </summary>
    static bool AiBoolText(string? s)
    {
        string x=(s??"").Trim().ToLowerInvariant();
        return x=="true" || x=="1" || x=="ja" || x=="yes" || x=="j" || x=="wahr";
    }

    // Imperative single-action commands (rotieren/löschen/beschriften/mergen/OCR/…) don't need the
    // document text — the model only has to pick an action and its parameters. This restricts the
    // needs_document_text escalation to questions about the document's *content*.
    static bool IsPureEditCommand(string? text)
    {
        if(string.IsNullOrWhiteSpace(text))return false;
        string t=text.ToLowerInvariant();
        // Each stem matches at a word start followed by any word characters, so "drehe", "rotiere"
        // and "löschen" all count. For example, "lösche seite 2" is an edit command, while "fasse
        // zusammen und lösche" is not, because "fasse" marks a content question.
        bool actionVerb=Regex.IsMatch(t,@"\b(dreh|rotate|rotier|lösch|loesch|entfern|verschieb|move|füg|fueg|einfüg|einfueg|insert|hinzufüg|hinzufueg|schwärz|schwaerz|redact|komprimier|compress|teil|split|schneid|schieb|wasserzeichen|watermark|kopfzeile|kopf-|fußzeile|fusszeile|header|footer|bates|schutz|schütz|schuetz|protect|kennwort|passwort|password|export|pdf/?a|pdfa|werkzeug|tool|dialog|öffne|oeffne|open|aktivier|activate|speicher|save|druck|print|vergleich|compare|zusammenführ|zusammenfuehr|merge|organisier|organize|ocr|texterkennung|formular|form_field|unterschreib|sign|markier|highlight|notiz|note|bearbeit|edit|änder|aender|change|modifizier|nummerier|benenn|rename|kopier|copy|extrahier|extract|ersetz|replace|formatier|setz)\w*");
        if(!actionVerb)return false;
        bool content=Regex.IsMatch(t,@"\b(zusammenfass|summary|fasse|worum|worin|handelt|inhalt|content|erklär|erklaer|explain|beschreib|describe|welche|welcher|welches|zitat|absatz|textstelle|thema|übersicht|uebersicht)\w*")
            ||Regex.IsMatch(t,@"\b(was steht|steht auf|steht in|suche\s+(im|in|nach)|finde\s+(im|in|nach))\b");
        return !content;
    }

    /// <summary>
    /// A JSON number is accepted as any Int32, including 0 or negative values, which are filtered
    /// out later. A string must parse as a positive invariant-culture integer.
    /// </summary>
    static bool TryReadPageNumber(System.Text.Json.JsonElement el,out int page)
    {
        page=0;
        if(el.ValueKind==System.Text.Json.JsonValueKind.Number)return el.TryGetInt32(out page);
        if(el.ValueKind==System.Text.Json.JsonValueKind.String&&int.TryParse(el.GetString(),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out page))
            return page>0;
        page=0;return false;
    }

    // Accepts "alle", "1,3,5", ranges like "10-12" and whitespace.
    static void ParseAiPagesText(string? text,List<int> pages,ref bool allPages)
    {
        if(string.IsNullOrWhiteSpace(text))return;
        foreach(var part in text.Split(new[]{',',';'},StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))
        {
            if(AiIsAllText(part)){allPages=true;continue;}
            // A range such as "10-12" adds 10, 11 and 12; "12-10" adds the same pages, and ranges
            // are clamped to 1..10000. Any other part contributes every positive digit run it
            // contains, so "S. 4 und 7" adds 4 and 7.
            var m=Regex.Match(part,@"^(\d+)\s*-\s*(\d+)$");
            if(m.Success&&int.TryParse(m.Groups[1].Value,out int a)&&int.TryParse(m.Groups[2].Value,out int b))
            {
                if(a>b){(a,b)=(b,a);}
                for(int i=Math.Max(1,a);i<=Math.Min(b,10000);i++)pages.Add(i);
            }
            else foreach(Match d in Regex.Matches(part,@"\d+"))
                if(int.TryParse(d.Value,out int n)&&n>0)pages.Add(n);
        }
    }
}
