# Builds the settings window and the stand-ins in stubs/ into bin/.
MCS = mcs -pkg:glade-sharp-2.0 -pkg:dbus-sharp-2.0
BUS = dbus-run-session --config-file=$(CURDIR)/stubs/session.conf --
LIB = /usr/lib/gshare
SERVICE = org.gnome.GShare.service

all: bin/gshare-manager.exe bin/gshare-daemon.exe bin/$(SERVICE)

bin/gnome-sharp.dll: stubs/gnome-sharp/Gnome.cs
	mkdir -p bin
	$(MCS) -t:library -out:$@ $^

bin/gshare-manager.exe: src/GShareManager.cs src/GShareService.cs src/gshare-manager.glade bin/gnome-sharp.dll
	$(MCS) -r:Mono.Posix -r:bin/gnome-sharp.dll -resource:src/gshare-manager.glade,gshare-manager.glade -out:$@ src/*.cs

bin/gshare-daemon.exe: stubs/gshare-daemon/GShareDaemon.cs src/GShareService.cs
	mkdir -p bin
	$(MCS) -out:$@ $^

bin/$(SERVICE):
	mkdir -p bin
	printf '[D-BUS Service]\nName=org.gnome.GShare\nExec=/usr/bin/mono $(CURDIR)/bin/gshare-daemon.exe\n' > $@

bin/tests.dll: tests/GShareManagerTest.cs bin/gshare-manager.exe
	$(MCS) -t:library -pkg:nunit -r:bin/gshare-manager.exe -out:$@ $<

check: all bin/tests.dll
	HOME=$$(mktemp -d) xvfb-run -a $(BUS) nunit-console -nologo -noresult bin/tests.dll

run: all
	$(BUS) mono bin/gshare-manager.exe

install: all
	install -d $(LIB) /usr/share/gnome/help/gshare/C /usr/share/dbus-1/services
	install -m644 bin/*.exe bin/gnome-sharp.dll $(LIB)
	install -m644 doc/gshare.xml /usr/share/gnome/help/gshare/C
	sed 's|$(CURDIR)/bin|$(LIB)|' bin/$(SERVICE) > /usr/share/dbus-1/services/$(SERVICE)
