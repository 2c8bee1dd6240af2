# make test: builds the three parts, the tests and the stand-ins of stubs/, then runs every test
# under Mono. make build: the build alone.
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
TESTS = tests/bin/Debug/net48/Tests.dll

.PHONY: build test

STUBS = stubs/sat/libsat.so stubs/spooler/libwinspool.so stubs/epsonnf/libinterfaceepsonnf.so stubs/serial/libmodemlinhas.so

stubs/sat/libsat.so: stubs/sat/sat.c
stubs/spooler/libwinspool.so: stubs/spooler/winspool.c
stubs/epsonnf/libinterfaceepsonnf.so: stubs/epsonnf/interfaceepsonnf.c
stubs/serial/libmodemlinhas.so: stubs/serial/modemlinhas.c
$(STUBS):
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

build: $(STUBS)
	dotnet build tests/Tests.csproj -nologo -v q
	dotnet build 002_SATLib/exemplo/Exemplo.csproj -nologo -v q
	dotnet build 003_WInteg/exemplo/Exemplo.csproj -nologo -v q

test: build
	bash 003_WInteg/banco/prepara.sh tests/bin
	@MONO_IOMAP=all LD_PRELOAD=$(CURDIR)/stubs/serial/libmodemlinhas.so mono $(XUNIT) $(TESTS) -noappdomain -parallel none > tests/bin/resultado.txt; rc=$$?; cat tests/bin/resultado.txt; \
	awk '/Total:/ { gsub(",", ""); print $$3 - $$5 - $$7 - $$9 " passed, " $$5 + $$7 " failed, " $$9 " skipped" }' tests/bin/resultado.txt; exit $$rc
