/*
 * Mobile navigation bar component that takes an optional Name parameter and passes each
 * back-button press to the injected mobile navigator's GoBack.
 */
namespace SeldaTia.Component.Pages.Shared {
    using Microsoft.AspNetCore.Components;
    using SeldaTia.Component.Containers;
    public partial class MobileNavBar : ComponentBase {
        #region Properties

        [Inject]
        MobileUINavigator _mobileNav { get; set; } = null!;

        [Parameter]
        public string? Name { get; set; }

        #endregion Properties

        #region Methods

        void OnBackButton() {
            _mobileNav.GoBack();
        }

        #endregion Methods
    }
}
