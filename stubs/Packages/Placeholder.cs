namespace Michsky.MUIP { }
