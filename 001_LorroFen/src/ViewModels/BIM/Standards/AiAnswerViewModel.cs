/*
 * Sends a customer requirements text to the AI service in pieces and combines the replies into one
 * checking standard. Run splits Source, asks AiStandardClient once per chunk with the same prompt,
 * pulls a JSON block out of each reply with StandardText.ExtractJson and loads it with
 * StandardLoader. Chunks whose reply yields no standard are dropped, and the rest are joined by
 * StandardWriter.Merge into Result. The window works through delegates: Accept calls Close only
 * once Result is set, ForgetKey raises KeyChanged, and Cancel signals the token of the run in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Core.Standards;
using LorroFen.Services.BIM.Standards;

namespace LorroFen.ViewModels.BIM.Standards
{
    /// <summary>
    /// «Ответ ИИ»: текст EIR/BEP уходит в сервис ИИ по частям, из каждого ответа берётся JSON стандарта,
    /// части сливаются в один <see cref="StandardFile"/> — он и есть <see cref="Result"/>.
    /// </summary>
    public sealed partial class AiAnswerViewModel : ObservableObject
    {
        /// <summary>Длина одной части документа в знаках.</summary>
        const int ChunkLength = 12000;

        /// <summary>
        /// Settings are read once, when the view model is created; Run and ForgetKey change and
        /// save this same instance.
        /// </summary>
        readonly AiSettings _settings = AiSettings.Load();
        /// <summary>
        /// Exists only while Run is working: it is created before the first request, then disposed
        /// and set to null in Run's finally block, so Cancel outside a run does nothing.
        /// </summary>
        CancellationTokenSource _cts;

        public AiAnswerViewModel(object currentNode) => Node = currentNode;

        /// <summary>Узел редактора, к которому применится ответ.</summary>
        public object Node { get; }
        public Window Owner { get; set; }

        /// <summary>
        /// A missing stored key reads as an empty string, so Run's comparison treats it as
        /// different from any non-empty typed key.
        /// </summary>
        public string StoredKey => _settings.Key ?? "";
        public string Key { get; set; } = "";
        /// <summary>
        /// Raised by ForgetKey after the stored key has been cleared and saved.
        /// </summary>
        public Action KeyChanged { get; set; }
        /// <summary>Принять ответ и закрыть окно.</summary>
        public Action Close { get; set; }

        /// <summary>Текст документа заказчика.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Text))]
        private string _source = "";

        [ObservableProperty]
        private string _answer = "";

        [ObservableProperty]
        private string _status = "";

        [ObservableProperty]
        private bool _isBusy;

        /// <summary>Стандарт из ответа; null — ответа ещё нет.</summary>
        public object? Result { get; private set; }

        /// <summary>Исходный текст документа.</summary>
        public string Text => Source;

        [RelayCommand]
        private async Task Run()
        {
            // A second Run while one is in progress returns at once, so two sets of requests never
            // run in parallel.
            if (IsBusy) return;
            if (string.IsNullOrWhiteSpace(Key))
            {
                Status = "Введите ключ сервиса ИИ";
                return;
            }
            // When the split yields no chunks, nothing is sent and the status asks for the
            // document text.
            List<string> chunks = StandardText.SplitDocument(Source, ChunkLength);
            if (chunks.Count == 0)
            {
                Status = "Вставьте текст EIR или BEP";
                return;
            }
            // One token covers every chunk request of this run, so a single Cancel also stops the
            // chunks not yet sent.
            _cts = new CancellationTokenSource();
            IsBusy = true;
            // Result is cleared first, so Accept cannot close with the previous run's standard
            // while this run works or after it fails.
            Result = null;
            try
            {
                var parts = new List<StandardFile>();
                var answers = new List<string>();
                for (int i = 0; i < chunks.Count; i++)
                {
                    Status = $"Часть {i + 1} из {chunks.Count}…";
                    // Chunks are sent one after another, and each request carries the full prompt
                    // with only its own chunk; three chunks mean three requests and a status that
                    // moves from «Часть 1 из 3» to «Часть 3 из 3».
                    string answer = await AiStandardClient.AskAsync(_settings, Key, Prompt(), chunks[i], _cts.Token);
                    answers.Add(answer);
                    // A reply without a loadable standard still goes into answers for display but
                    // adds nothing to parts.
                    StandardLoadResult load = StandardLoader.Load(StandardText.ExtractJson(answer));
                    if (load.Standard != null) parts.Add(load.Standard);
                }
                // Raw replies are shown joined by a blank line, even when none of them held a
                // standard.
                Answer = string.Join("\n\n", answers);
                if (parts.Count == 0)
                {
                    Status = "В ответе нет стандарта";
                    return;
                }
                // Merge receives every standard found, in chunk order.
                StandardFile merged = StandardWriter.Merge(parts);
                Result = merged;
                // Checks are counted over all merged groups; groups with 2 and 3 checks give
                // «Проверок в ответе: 5».
                Status = $"Проверок в ответе: {merged.Groups.Sum(g => g.Checks.Count)}";
                // Ключ, с которым сервис ответил, запоминается.
                if (Key != StoredKey)
                {
                    // This is reached only when the service returned at least one usable standard,
                    // so a key whose answers produced nothing is not stored.
                    _settings.Key = Key;
                    _settings.Save();
                }
            }
            catch (OperationCanceledException)
            {
                // Result stays null, and Answer keeps its earlier text because it is set only
                // after the last chunk.
                Status = "Отменено";
            }
            catch (Exception ex)
            {
                // Any other failure in a request, the loading or the merge ends the whole run with
                // its message in the status; replies already received for earlier chunks are not
                // shown.
                Status = ex.Message;
            }
            finally
            {
                // The finally block also runs on the early return for an empty result, so the
                // window is released from busy and Cancel no longer points at a disposed source.
                IsBusy = false;
                _cts.Dispose();
                _cts = null;
            }
        }

        [RelayCommand]
        private void Accept()
        {
            // Does nothing until a run has produced Result; the window's Close delegate does the
            // closing.
            if (Result != null) Close?.Invoke();
        }

        [RelayCommand]
        private void ForgetKey()
        {
            // Only the stored key is cleared; the typed Key keeps its text.
            _settings.Key = "";
            _settings.Save();
            KeyChanged?.Invoke();
        }

        /// <summary>Прерывает запрос; полученный ответ остаётся — окно зовёт это и после «Принять».</summary>
        public void Cancel() => _cts?.Cancel();

        string Prompt()
        {
            // When the answer is requested for a group node, the prompt also names that group; for
            // any other node the scope is empty. The list of check types comes from
            // StandardLoader.CheckTypes, so it matches the types the loader knows.
            string scope = Node is GroupEditNode g ? " Проверки нужны для группы «" + g.Title + "»." : "";
            return "Ты составляешь стандарт проверки модели Revit по требованиям заказчика (EIR/BEP). " +
                   "Ответь JSON формата \"LorroFen.Standard\" версии 1: name, variables, groups с checks " +
                   "(типы: " + string.Join(", ", StandardLoader.CheckTypes) + ")." + scope;
        }
    }
}
