// Stand-in for the game's ResourceScannerApp (host program, not rebuilt): the story scanner desk's app
// that shows the resources found in the egg.
public class ResourceScannerApp : ComputerApp
{
}
