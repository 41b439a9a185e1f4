# End to end, as a user runs the page: start.sh serves it over the stand-in on a fresh copy of the
# sample data; forms are posted as the browser posts them, then the stored rows are read back.
import datetime, os, re, signal, sqlite3, subprocess, time, urllib.parse, urllib.request
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
DB = '/tmp/frmbgtadj-test.db'
URL = 'http://127.0.0.1:8080/FrmBgtAdj.aspx?bgsNo='
SAVE = {'BTSave': '存檔'}


@pytest.fixture(scope='session', autouse=True)
def served():
    for suffix in ('', '-wal', '-shm'):
        if os.path.exists(DB + suffix):
            os.remove(DB + suffix)
    proc = subprocess.Popen([ROOT + '/start.sh'], env=dict(os.environ, DB=DB), start_new_session=True)
    for _ in range(90):
        try:
            urllib.request.urlopen(URL + '2', timeout=60)
            break
        except OSError:
            time.sleep(1)
    yield
    os.killpg(proc.pid, signal.SIGTERM)


@pytest.fixture(autouse=True)
def sample():
    db = sqlite3.connect(DB)
    for (table,) in db.execute("SELECT name FROM sqlite_master WHERE type = 'table'").fetchall():
        db.execute('DELETE FROM ' + table)
    db.executescript(open(ROOT + '/db/sample.sql', encoding='utf-8').read())
    db.close()


def rows(table):
    db = sqlite3.connect(DB)
    try:
        return sorted(db.execute('SELECT * FROM ' + table).fetchall(), key=repr)
    finally:
        db.close()


class Page:
    def __init__(self, bgsNo):
        self.html = urllib.request.urlopen(URL + str(bgsNo)).read().decode()
        self.url = URL + str(bgsNo)

    def fields(self):
        form = dict(re.findall(r'<input type="hidden" name="([^"]+)" id="[^"]*" value="([^"]*)"', self.html))
        form.update((n, v) for v, n in re.findall(r'<input type="text" value="([^"]*)".*?name="([^"]+)"', self.html))
        form.update(re.findall(r'<select name="([^"]+)".*?<option selected="selected" value="([^"]*)"', self.html, re.S))
        return form

    def post(self, target='', **changes):
        form = dict(self.fields(), __EVENTTARGET=target, TBDate='2026/06/30', **changes)
        self.html = urllib.request.urlopen(self.url, urllib.parse.urlencode(form).encode()).read().decode()
        return self


def line(n, field):
    return 'DataGrid2$ctl0%d$%s' % (n, field)


def test_open_set():
    page = Page(2)
    assert '<span id="LBBudgetNo">2</span>' in page.html
    assert datetime.date.today().strftime('%Y/%m/%d') in page.fields()['TBDate']
    assert re.findall(r'<tr style="background-color:#FFFF99;">\s*<td>.*?</td><td>(\d+)</td>', page.html) == ['2026']
    form = page.fields()
    assert [form[line(1, 'DDLdgPlan')], form[line(2, 'DDLdgBgtDep')], form['DataList1$ctl02$TBMoney']] == ['1100101', 'D01', '-15000']


def test_choose_another_year():
    page = Page(2).post('DataGrid1$ctl02$ctl00')
    assert '<td>21</td>' in page.html and '<td>11</td>' not in page.html
    assert page.fields()['DataList1$ctl00$TBMoney'] == '5000'


def test_change_plan_and_department_keeps_typed_amounts():
    page = Page(2).post(line(1, 'DDLdgPlan'), **{line(1, 'DDLdgPlan'): '1100201', 'DataList1$ctl01$TBMoney': '7000'})
    page.post(line(1, 'DDLdgBgtDep'), **{line(1, 'DDLdgBgtDep'): 'D02'})
    form = page.fields()
    assert [form[line(1, 'DDLdgPlan')], form[line(1, 'DDLdgBgtDep')], form['DataList1$ctl01$TBMoney']] == ['1100201', 'D02', '7000']


def test_save_stores_the_edits():
    Page(2).post(**SAVE, **{line(1, 'DDLdgPlan'): '1100201', line(1, 'DDLdgBgtDep'): 'D02', 'DataList1$ctl01$TBMoney': '7000'})
    assert (2026, 11, 2, 'D02', None, '0', '1', 2026, None, '1100201', '2101', '4', 15000) in rows('bgtBudget')
    assert (2026, 11, 2, 7000) in rows('bgtMonth') and len(rows('bgtMonth')) == 4


def test_visa_overrun_blocks_and_rolls_back():
    before = rows('bgtBudget'), rows('bgtMonth')
    page = Page(2).post(**SAVE, **{line(2, 'DDLdgBgtDep'): 'D02'})
    assert '用途別：2102：已簽證金額($0)已超過預算($-15,000)' in page.html and '存檔完成' not in page.html
    assert (rows('bgtBudget'), rows('bgtMonth')) == before


def test_level1_overrun_warns_and_saves():
    page = Page(2).post(**SAVE, **{line(2, 'DDLdgPlan'): '1100201'})
    assert '計畫代碼：1100201用途別：21：已簽證金額($190,000)已超過預算($185,000)' in page.html and '存檔完成' in page.html
    assert (2026, 12, 2, 'D01', None, '0', '1', 2026, None, '1100201', '2102', '4', -15000) in rows('bgtBudget')


@pytest.mark.parametrize('row, text', [(1, '淨流入總金額($15,000)已超過原預算的20%($8,000)'),
                                       (2, '淨流出總金額($-15,000)已超過原預算的30%12,000)')])
def test_flow_rule_blocks(row, text):
    before = rows('bgtBudget')
    page = Page(2).post(**SAVE, **{line(row, 'DDLdgPlan'): '1100301'})
    assert text in page.html and '存檔完成' not in page.html
    assert rows('bgtBudget') == before


def test_empty_set_saves_nothing():
    before = rows('bgtBudget'), rows('bgtMonth')
    page = Page(9)
    assert 'DDLdgPlan' not in page.html
    assert '存檔完成' in page.post(**SAVE).html
    assert (rows('bgtBudget'), rows('bgtMonth')) == before
