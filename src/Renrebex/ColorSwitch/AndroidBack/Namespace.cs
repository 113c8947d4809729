// GameManager imports this namespace; none of the members it calls lives in it.
namespace Renrebex.ColorSwitch.AndroidBack {
}
