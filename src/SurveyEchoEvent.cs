/*
 * A server-side world event with a 0.25 second lead-in that runs only when the facility exists,
 * has a console and has survey screens; it passes begin, each tick and end to Jam's puzzle, giving
 * itself as the key.
 */
namespace EndlessContainment
{
    internal sealed class SurveyEchoEvent : WorldEvent
    {
        public override float LeadInSeconds => 0.25f;

        public override bool ServerCanRun()
        {
            return Facility.Instance != null && Facility.Instance.Consoles.Count > 0 &&
                   Facility.Instance.HasSurveyScreens;
        }

        protected override void OnServerBegin()
        {
            Facility.Instance?.Jam?.BeginPuzzle(this, true);
        }

        protected override void OnServerEnd()
        {
            Facility.Instance?.Jam?.EndPuzzle(this);
        }

        public override void ServerTick()
        {
            Facility.Instance?.Jam?.TickPuzzle(this);
        }
    }
}
