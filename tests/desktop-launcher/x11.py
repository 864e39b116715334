# Test helper, on Debian's python3-xlib: finds a shown window of the client by its title (_NET_WM_NAME), not covered,
# closes it as a user would (WM_DELETE_WINDOW), or clicks in it (y < 0 counts from its bottom).
# python3 x11.py shown|close|click TITLE [X Y]; exits 1 when no such window is shown.
import sys
from Xlib import X, display, protocol
from Xlib.ext import xtest

d = display.Display()
title = d.intern_atom('_NET_WM_NAME')


def windows(window):
    for child in window.query_tree().children:
        yield child
        yield from windows(child)


def viewable(window):
    return window.get_attributes().map_state == X.IsViewable


def covered(window):  # by a later (higher) sibling, at its centre
    siblings = window.query_tree().parent.query_tree().children
    g = window.get_geometry()
    x, y = g.x + g.width // 2, g.y + g.height // 2
    for sibling in siblings[[s.id for s in siblings].index(window.id) + 1:]:
        h = sibling.get_geometry()
        if viewable(sibling) and h.x <= x < h.x + h.width and h.y <= y < h.y + h.height:
            return True
    return False


def shown(name):
    for window in windows(d.screen().root):
        try:
            value = window.get_full_property(title, X.AnyPropertyType)
            if value and value.value.decode() == name and viewable(window) and not covered(window):
                return window
        except Exception:  # a window that went away meanwhile
            pass


command, window = sys.argv[1], shown(sys.argv[2])
if window is None:
    sys.exit(1)
if command == 'close':
    protocols = d.intern_atom('WM_PROTOCOLS')
    window.send_event(protocol.event.ClientMessage(window=window, client_type=protocols,
                                                   data=(32, [d.intern_atom('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0])))
elif command == 'click':
    x, y = int(sys.argv[3]), int(sys.argv[4])
    window.warp_pointer(x, y if y >= 0 else window.get_geometry().height + y)
    d.sync()
    xtest.fake_input(d, X.ButtonPress, 1)
    xtest.fake_input(d, X.ButtonRelease, 1)
d.sync()
