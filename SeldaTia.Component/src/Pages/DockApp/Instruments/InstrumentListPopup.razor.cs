/*
 * A MudBlazor dialog lets the user browse instrument configurations, filter them by source,
 * industry, sector and symbol prefix, and build named groups from them. After the first render it
 * loads the user groups, every config and the source groups from the instrument engine. It then
 * derives the filter option lists from the loaded configs. Selecting a group turns its
 * comma-separated symbol list into GroupConfigs, and the add, save, clone and delete actions all
 * work on that list. Loading a group closes the dialog and returns those configs.
 */
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Instruments;

public partial class InstrumentListPopup: ComponentBase
{
    [CascadingParameter] public IMudDialogInstance MudDialog { get; set; }

    [Inject] private IInstrumentEngine _instrument { get; set; }
    [Inject] private SeldaTia.Component.Containers.UserStateProvider _provider { get; set; }

    /// <summary>
    /// Group membership and search results can only contain configs found here, so a group symbol
    /// with no matching config is dropped. The empty default lets BuildQuery and the option lists
    /// run before loading finishes.
    /// </summary>
    private InstrumentConfig[] AllConfigs = [];

    private List<InstrumentConfig> GroupConfigs = [];
    private List<InstrumentConfig> SearchResults = [];

    private List<InstrumentGroup> Groups = [];
    private List<SourceInstrumentGroup> SourceGroups = [];

    private string[] Sources = [];
    private string[] Industry = [];
    private string[] Sector = [];



    private bool IsBusy { get; set; } = true;
    private InstrumentGroup CurrentGroup;



    /// <summary>
    /// Loading runs only on the first render. Each response is applied only when Success is set;
    /// otherwise that collection stays empty. StateHasChanged is invoked after the awaits so that
    /// the loaded data and the cleared IsBusy are rendered.
    /// </summary>
    protected override async void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            var response = await _instrument.GetInstrumentGroups();
            if (response.Success)
            {
                Groups.AddRange(response.Data);
            }

            var confResponse = await _instrument.GetInstrumentConfigs();
            if (confResponse.Success)
            {
                AllConfigs = confResponse.Data;
            }

            // Industry and sector options drop null values, but source names are not filtered this
            // way.
            Sources = AllConfigs.Select(x => x.SourceName).Distinct().ToArray();
            Industry = AllConfigs.Select(x => x.Industry).Where(x => x != null).Distinct().ToArray();
            Sector = AllConfigs.Select(x => x.Sector).Where(x => x != null).Distinct().ToArray();


            var sourceResponse = await _instrument.GetNordnetInstrumentGroup();
            if (sourceResponse.Success)
            {
                SourceGroups.AddRange(sourceResponse.Data);
            }
            IsBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    #region Query
    private string currentSource;
    private string currentIndustry;
    private string currentSector;
    private string searchText; 
    private void SetSource(string source)
    {
        currentSource = source;
        BuildQuery();
    }
    private void SetIndustry(string industry)
    {
        currentIndustry = industry;
        BuildQuery();
    }

    private void SetSector(string sector)
    {
        currentSector = sector;
        BuildQuery();
    }

    private void SetSearch(string search)
    {
        searchText = search;
        BuildQuery();
    }

    #endregion

    #region Group
    /// <summary>
    /// A source group is copied into a new InstrumentGroup with a null Id, owned by the current
    /// user. If the source group's Symbols are empty, ExpandInstrumentGroup is awaited and the copy
    /// takes the filled symbols. Passing null leaves CurrentGroup null and GroupConfigs empty.
    /// </summary>
    private async void SetGroup(InstrumentGroup group)
    {
        IsBusy = true;
        GroupConfigs.Clear();

        if (group is SourceInstrumentGroup srcGroup)
        {
            CurrentGroup = new InstrumentGroup()
            {
                Id = null,
                ContainerName = _provider.UserName,
                Name = srcGroup.Name,
                Symbols = srcGroup.Symbols
            };
            srcGroup.ContainerName = _provider.UserName;

            if (string.IsNullOrEmpty(srcGroup.Symbols))
            {
                await _instrument.ExpandInstrumentGroup(srcGroup); //populate underlying configs
                CurrentGroup.Symbols = srcGroup.Symbols;
            }
        }
        else
        {
            CurrentGroup = group;
        }



        // Symbols are split on commas without trimming, so each part must equal an Identifier
        // exactly. For example, "A,B,X" with no config for X yields A then B.
        if (CurrentGroup?.Symbols != null)
        {
            foreach (var symbol in CurrentGroup.Symbols.Split(","))
            {
                var conf = AllConfigs.FirstOrDefault(x => x.Identifier == symbol);
                if (conf != null)
                {
                    GroupConfigs.Add(conf);
                }
            }
        }

        IsBusy = false;
        await InvokeAsync(StateHasChanged);
    }

    private void AddGroup()
    {
        // The name counts existing groups: with three groups the new one is "Group 4". It is not
        // added to Groups here.
        var group = new InstrumentGroup
        {
            Name = $"Group {Groups.Count + 1}"
        };
        SetGroup(group);
    }

    private void AddConfig(InstrumentConfig config)
    {
        // A config is added only if no config in the list has the same Identifier.
        if (!GroupConfigs.Any(x => x.Identifier == config.Identifier))
        {
            GroupConfigs.Add(config);
        }
    }

    private async void SaveGroup()
    {
        if (CurrentGroup != null)
        {
            // Symbols are rebuilt from GroupConfigs in their current order, and the returned Id is
            // stored on the group when the save succeeds.
            CurrentGroup.Symbols = string.Join(',', GroupConfigs.Select(x => x.Identifier));
            CurrentGroup.ContainerName = "User";
            var response = await _instrument.AddUpdateInstrumentGroup(CurrentGroup);
            if (response.Success)
            {
                CurrentGroup.Id = response.Data.Id;
            }
        }
    }

    private void CloneGroup()
    {
        if (CurrentGroup != null)
        {

            // The clone takes the current GroupConfigs, has no Id and appends " Clone" to the
            // name. It is added to Groups but not persisted until SaveGroup runs.
            CurrentGroup = new InstrumentGroup
            {
                Symbols = string.Join(',', GroupConfigs.Select(x => x.Identifier)),
                Name = CurrentGroup.Name + " Clone",
                ContainerName = CurrentGroup.ContainerName
            };
            Groups.Add(CurrentGroup);
        }
    }


    private void LoadGroup()
    {
        // The dialog result is an array copy of the current group's configs.
        MudDialog.Close(GroupConfigs.ToArray());
    }

    private async void DeleteGroup()
    {
        if (CurrentGroup != null)
        {
            // The group is removed from the local list before the engine delete. SetGroup(null)
            // then clears the selection and GroupConfigs.
            Groups.Remove(CurrentGroup);
            await _instrument.DeleteInstrumentGroup(CurrentGroup);
            SetGroup(null);
        }
    }


    /// <summary>
    /// Each non-blank filter narrows the results, and blank filters are skipped. The search is a
    /// case-insensitive prefix match on Symbol, so "ab" matches "ABC". The sorted matches replace
    /// the previous results.
    /// </summary>
    private void BuildQuery()
    {
        var query = AllConfigs.AsQueryable();
        if (!string.IsNullOrWhiteSpace(currentSource))
        {
            query = query.Where(x => x.SourceName == currentSource);
        }
        if (!string.IsNullOrWhiteSpace(currentIndustry))
        {
            query = query.Where(x => x.Industry == currentIndustry);
        }
        if (!string.IsNullOrWhiteSpace(currentSector))
        {
            query = query.Where(x => x.Sector == currentSector);
        }
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            query = query.Where(x => x.Symbol.StartsWith(searchText, StringComparison.InvariantCultureIgnoreCase));
        }
        SearchResults.Clear();
        SearchResults.AddRange(query.OrderBy(x => x.Symbol));

    }
    #endregion
}
