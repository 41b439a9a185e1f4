SRC := $(shell find src -name '*.cs')

src/bin/UI.Budget.Web.dll: $(SRC)
	mkdir -p src/bin
	mcs -target:library -nowarn:618,219 -out:$@ -r:System.Web -r:System.Data -r:System.Configuration -r:Microsoft.VisualBasic $(SRC)

test: src/bin/UI.Budget.Web.dll
	/usr/bin/python3 -m pytest -q tests
