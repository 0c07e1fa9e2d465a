// Stand-in for the game's FridgeDoor (host program, not rebuilt): the swinging door of a fridge, not a
// passage between rooms.
public class FridgeDoor : SwingDoor
{
}
