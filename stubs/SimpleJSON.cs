// Stand-in for the SimpleJSON plug-in: the game's scripts import its namespace and use none of its
// members, so the namespace alone is compiled with them.
namespace SimpleJSON
{
}
